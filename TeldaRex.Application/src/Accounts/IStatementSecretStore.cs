namespace TeldaRex.Application.Accounts;

/// <summary>
/// Statement PDF passwords, one per card account, kept outside the database — the same
/// principle as <see cref="Common.ISecretVault"/>.
/// </summary>
public interface IStatementSecretStore
{
    /// <summary>
    /// Keys are account ids, so each account has at most one password. Null means none is stored.
    /// </summary>
    Task<string?> GetAsync(Guid accountId, CancellationToken ct = default);
    Task<bool> HasAsync(Guid accountId, CancellationToken ct = default);
    Task SetAsync(Guid accountId, string password, CancellationToken ct = default);
    Task RemoveAsync(Guid accountId, CancellationToken ct = default);
}
