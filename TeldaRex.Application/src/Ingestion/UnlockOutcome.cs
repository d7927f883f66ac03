namespace TeldaRex.Application.Ingestion;

/// <summary>How a PDF unlock attempt ended.</summary>
public enum UnlockOutcome
{
    /// <summary>
    /// NotEncrypted means the file had no encryption, so no candidate password was tried.
    /// </summary>
    NotEncrypted,
    DecryptedNoPassword,
    DecryptedWithPassword,
    NeedsPassword,
    Failed,
}
