namespace TeldaRex.Application.Common;

/// <summary>Secrets kept by key outside the database.</summary>
public interface ISecretVault
{
    /// <summary>
    /// Get returns null when the key is absent.
    /// </summary>
    Task<string?> GetAsync(string key, CancellationToken ct = default);
    Task SetAsync(string key, string value, CancellationToken ct = default);
    Task RemoveAsync(string key, CancellationToken ct = default);
}
