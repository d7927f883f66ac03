namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// Phase 15-B (B-1) §2.3 <b>stage-only</b> path (ADR-038): unlock → detect → parse →
/// validate → dedup-remove → stage every account in the file. Commits nothing — the
/// caller (<see cref="IStatementBatchService"/>) decides, per staged result, which
/// accounts to finalize. This is the deliberate asymmetry with
/// <c>Import.Ingestion.StatementIngestionService.IngestSplitAsync</c> (which commits
/// every account): same extract/verify/AI-fallback pipeline, different commit policy —
/// the whole reason this is a separate port rather than a flag on the old service.
/// </summary>
public interface IStatementBundleStager
{
    /// <summary>
    /// Stages every account found in the file and commits none; the caller picks which staged
    /// accounts to finalize.
    /// </summary>
    Task<BundleIngestionResult> StageAsync(
        IngestFile file,
        Guid householdId,
        CancellationToken ct = default);
}
