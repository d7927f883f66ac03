namespace TeldaRex.Domain.Enums;

// The review state of what was read from a scanned document.
public enum DocumentExtractionStatus
{
    // Read, and waiting on a person.
    InReview = 0,

    /// <summary>
    /// Accepted and written into the records.
    /// </summary>
    Committed = 1,

    // Not actionable, but kept rather than deleted.
    Discarded = 2,

    // The extraction attempt failed.
    Failed = 3
}
