namespace TeldaRex.Application.Ingestion;

/// <summary>Outcome of a single statement ingest attempt.</summary>
public enum IngestionStatus
{
    /// <summary>
    /// AlreadyImported means a previous import already holds this statement; Staged means it waits
    /// for review.
    /// </summary>
    AlreadyImported,
    Staged,
    NeedsPassword,
    Failed,
    InsurancePolicy,
}
