namespace TeldaRex.Application.Insurance;

/// <summary>Outcome of ingesting a policy document.</summary>
public enum PolicyIngestStatus
{
    /// <summary>
    /// AlreadyExists is a duplicate of a stored policy, not a failure; NeedsPassword means the
    /// unlock candidates ran out.
    /// </summary>
    Staged,
    NeedsPassword,
    AlreadyExists,
    Failed,
}
