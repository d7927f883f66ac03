namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// The <b>stage-only</b> path: unlock → detect → parse →
/// validate → dedup-remove → stage every account in the file. Commits nothing — the
/// caller (the import flow, <c>ImportFlow</c>) decides, per staged result, which
/// accounts to finalize. This is the deliberate asymmetry with
/// <c>StatementIngestionService.IngestSplitAsync</c> (which commits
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
