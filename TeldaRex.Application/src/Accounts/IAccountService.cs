using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// Accounts of a household: listing, lookup, statement matching, and creating, editing and
/// deleting them.
/// </summary>
public interface IAccountService
{
    /// <summary>
    /// Every lookup is scoped by householdId, so an id that belongs to another household does not
    /// resolve.
    /// </summary>
    Task<IReadOnlyList<AccountSummary>> ListAsync(Guid householdId, CancellationToken ct = default);
    Task<AccountDetail> GetAsync(Guid householdId, Guid id, CancellationToken ct = default);

    /// <summary>
    /// The account a statement upload writes into <b>only when it cannot be anything else</b>;
    /// <c>null</c> when there is no confident match.
    /// </summary>
    Task<Guid?> FindMatchAsync(Guid householdId, string? accountNumber, string? institutionCode,
        CancellationToken ct = default);

    /// <summary>
    /// Anchors <paramref name="id"/> on the masked number and institution a statement was
    /// <i>just matched or confirmed on</i>, for an account that carried no identity of its
    /// own at the time — one created by hand, before any statement arrived. Without this the
    /// account can never be the match a later statement resolves to.
    /// <para>
    /// Fill-in only: a null or empty field leaves the stored one as it is.
    /// </para></summary>
    Task LearnIdentityAsync(Guid householdId, Guid id,
        string? maskedNumber, string? institutionCode, CancellationToken ct = default);

    /// <summary>
    /// Creates the account. Pass <paramref name="maskedNumber"/> and
    /// <paramref name="institutionCode"/> to record the identity statements are matched on.
    /// <para>
    /// For a card, pass <paramref name="creditLimit"/> and <paramref name="card"/> — their
    /// <i>values</i>, not set onto <see cref="Account"/> directly, so that the service records
    /// them.
    /// </para></summary>
    Task<Guid> CreateAsync(Guid householdId, string name, AccountType type, AssetClass assetClass,
        string? maskedNumber, string? institutionCode,
        decimal openingBalance = 0m, string currency = "INR", Guid? memberId = null,
        decimal? creditLimit = null, CardTerms? card = null, CancellationToken ct = default);

    /// <summary>
    /// Edits the account. <paramref name="maskedNumber"/> also anchors what the statement
    /// resolver matches on, so adding it to an account created without one lets later
    /// statements find it.
    /// <para>
    /// <paramref name="creditLimit"/> and <paramref name="card"/> have <c>CreateAsync</c>'s
    /// meaning.</para></summary>
    Task UpdateAsync(Guid householdId, Guid id, string name, AccountType type,
        AssetClass assetClass, string? maskedNumber, decimal openingBalance, string currency,
        Guid? memberId = null, decimal? creditLimit = null, CardTerms? card = null,
        CancellationToken ct = default);

    /// <summary>
    /// The boolean result reports whether the delete happened rather than throwing, so callers must
    /// check it.
    /// </summary>
    Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default);
}
