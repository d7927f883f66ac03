using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// Records what left (and what came back) on an account's balance, typed as one of the
/// <see cref="AccountEntryKind"/>s, so every caller writes the same kinds to the same
/// account rows.
/// </summary>
public interface IAccountEntryService
{
    /// <summary>
    /// The kinds that fit the account. The set is <b>chosen by the account type together with
    /// its asset class</b>.
    /// </summary>
    IReadOnlyList<AccountEntryKind> KindsFor(AccountType type, AssetClass assetClass);

    /// <summary>
    /// The kind should be one that KindsFor returns for this account's type and asset class.
    /// </summary>
    Task<Guid> AddAsync(Guid householdId, Guid accountId, DateOnly date,
        AccountEntryKind kind, decimal amount, string? note = null,
        CancellationToken ct = default);
}
