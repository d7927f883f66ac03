using TeldaRex.Application.Common;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// Statement passwords kept in the device's secret vault, one entry per account id, never in the
/// database.
/// </summary>
public sealed class VaultStatementSecretStore(ISecretVault vault) : IStatementSecretStore
{
    private static string Key(Guid accountId) => $"teldarex.statement-password.{accountId:N}";

    public Task<string?> GetAsync(Guid accountId, CancellationToken ct = default) => vault.GetAsync(Key(accountId), ct);

    public async Task<bool> HasAsync(Guid accountId, CancellationToken ct = default) =>
        !string.IsNullOrEmpty(await vault.GetAsync(Key(accountId), ct));

    public Task SetAsync(Guid accountId, string password, CancellationToken ct = default) => vault.SetAsync(Key(accountId), password, ct);

    public Task RemoveAsync(Guid accountId, CancellationToken ct = default) => vault.RemoveAsync(Key(accountId), ct);
}
