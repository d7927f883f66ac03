namespace TeldaRex.Application.Ingestion;

/// <summary>
/// Produces a plain, unencrypted PDF copy by trying candidate passwords — the
/// local equivalent of <c>qpdf --decrypt --password=…</c>.
/// </summary>
public interface IPdfUnlockService
{
    /// <summary>
    /// Tries <paramref name="candidates"/> in order. The returned copy always
    /// has encryption removed and permissions restored — downstream extraction
    /// never sees a password-protected file.
    /// </summary>
    UnlockResult Unlock(byte[] pdf, IReadOnlyList<PasswordCandidate> candidates);
}
