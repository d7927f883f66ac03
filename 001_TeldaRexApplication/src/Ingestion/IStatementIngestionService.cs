namespace TeldaRex.Application.Ingestion;

/// <summary>
/// PDF statement import funnel (PDF.md §7.6 / FR-ING-2) — now a thin
/// orchestrator over the format-keyed pipeline: bytes → unlock → <see cref="Format.IIngestPipeline"/>
/// → detector → parser → AI rung → stage (ADR-041).
/// <see cref="IngestAsync"/> is the single synchronous attempt, bounded by
/// <see cref="IngestionOptions.BruteForceTimeBudgetMs"/>; when the budget — not
/// a real miss — is what stopped candidate iteration, the result comes back as
/// <see cref="IngestionStatus.NeedsPassword"/> with
/// <see cref="IngestionResult.BudgetExhausted"/> set, so the caller can finish
/// the search in the background via
/// <c>Import.Application.PasswordJobs.IPasswordSearchTask</c>.
/// </summary>
public interface IStatementIngestionService
{
    /// <param name="householdId">
    /// Phase-11 wiring fix: the household being queried for already-imported
    /// statements (the caller resolves it via <c>ICurrentHouseholdContext</c>).
    /// </param>
    Task<IngestionResult> IngestAsync(
        IngestFile file,
        PasswordInput passwordInput,
        Guid householdId,
        string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null,
        CancellationToken ct = default);

    /// <summary>ADR-029: a statement the deterministic splitter found multiple accounts in, staged one-by-one (all-or-nothing, ADR-018).</summary>
    Task<SplitIngestionResult> IngestSplitAsync(
        IngestFile file,
        Guid householdId,
        string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null,
        CancellationToken ct = default);
}
