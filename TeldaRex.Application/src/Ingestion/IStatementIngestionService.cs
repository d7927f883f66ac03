namespace TeldaRex.Application.Ingestion;

/// <summary>
/// PDF statement import funnel — now a thin
/// orchestrator over the pipeline: bytes → unlock
/// → detector → parser → AI rung → stage.
/// </summary>
public interface IStatementIngestionService
{
    /// <param name="householdId">
    /// The household being queried for already-imported
    /// statements.
    /// </param>
    Task<IngestionResult> IngestAsync(
        IngestFile file,
        PasswordInput passwordInput,
        Guid householdId,
        string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null,
        CancellationToken ct = default);

    /// <summary>A statement the deterministic splitter found multiple accounts in, staged one-by-one (all-or-nothing).</summary>
    Task<SplitIngestionResult> IngestSplitAsync(
        IngestFile file,
        Guid householdId,
        string? explicitPassword = null,
        IReadOnlyList<string>? knownPasswords = null,
        CancellationToken ct = default);
}
