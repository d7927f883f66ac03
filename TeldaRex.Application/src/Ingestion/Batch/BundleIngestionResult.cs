namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// The outcome of restoring a backup bundle: the statements it staged for review, and how many
/// were left out because they were already committed.
/// </summary>
public sealed record BundleIngestionResult(
    IngestionStatus Status,
    IReadOnlyList<StagedBundleStatement> Statements,
    int AlreadyCommitted,
    string? Message);
