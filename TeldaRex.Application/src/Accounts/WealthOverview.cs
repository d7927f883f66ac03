using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// One group of accounts on the Wealth page. <c>Other assets</c> is the catch-all: its value
/// also takes whatever of the net worth is left once every account has been counted.
/// </summary>
public enum WealthGroupKind
{
    Banking,
    Investments,
    StockPlans,
    CreditAndLoans,
    OtherAssets,
}

/// <summary>One card on the Wealth page: the group, its value and how many accounts it holds.</summary>
public sealed record WealthGroup(WealthGroupKind Kind, decimal Value, int Accounts);

/// <summary>
/// Own and Owe are both non-negative and always satisfy Own − Owe = NetWorth, because Own is
/// derived from NetWorth plus Owe.
/// </summary>
public sealed record WealthOverview(decimal NetWorth, decimal Own, decimal Owe,
    IReadOnlyList<WealthGroup> Groups)
{
    /// <summary>Where an account sits on the Wealth page, whatever it happens to be worth.</summary>
    public static WealthGroupKind GroupOf(AccountType type) => type switch
    {
        AccountType.Savings or AccountType.Current or AccountType.Cash
            => WealthGroupKind.Banking,
        AccountType.CreditCard or AccountType.Loan
            => WealthGroupKind.CreditAndLoans,
        AccountType.RsuAccount or AccountType.EsppAccount
            => WealthGroupKind.StockPlans,
        AccountType.Unknown
            => WealthGroupKind.OtherAssets,
        _
            => WealthGroupKind.Investments,
    };

    /// <summary>
    /// Totals the accounts up. <paramref name="netWorth"/> is whatever the whole Wealth page
    /// works out to — the sum of every account is not it (property is not held in an account) —
    /// so <c>Other assets</c> takes whatever that total leaves after every account's own value
    /// has been counted into its group. That residual is <b>signed</b>: a liability is in the
    /// sum as a negative, so <c>Own − Owe = NetWorth</c> holds even when money is owed.
    /// <para>
    /// When the accounts overshoot the headline the residual is negative: it stays in
    /// <c>Other assets</c>, but is counted into <c>Owe</c> rather than taken off <c>Own</c>,
    /// so <c>Own</c> never drops below zero.</para>
    /// </summary>
    public static WealthOverview From(
        IReadOnlyList<AccountSummary> accounts,
        IReadOnlyDictionary<Guid, decimal> values,
        decimal netWorth)
    {
        // An account missing from values counts as zero, so it still lands in its group and raises
        // that group's account count.
        var typed = accounts.Select(a => (Kind: GroupOf(a.Type), Value: values.GetValueOrDefault(a.Id)))
            .ToList();

        // The residual has to be computed from this sum and banked into the same group this
        // method builds — else the aggregate below no longer equals the headline. Signed:
        // a liability is a negative addend, which is what lets Own − Owe agree with NetWorth.
        var landing = netWorth - typed.Sum(v => v.Value);

        // Every group built here has at least one account, so only Other assets can end up with a
        // value but no accounts.
        var groups = typed.GroupBy(v => v.Kind)
            .Select(g => new WealthGroup(g.Key, g.Sum(v => v.Value), g.Count()))
            .ToDictionary(g => g.Kind);

        // Fold the landing into Other assets, creating the group if nothing else landed there —
        // else the residual vanishes from the page while still moving NetWorth.
        groups.TryGetValue(WealthGroupKind.OtherAssets, out var other);
        // When there is no residual and no Other account, no Other assets group is created, so no
        // empty card appears.
        if (landing != 0 || other is not null)
        {
            // Existing Other accounts keep their own count, and the residual adds value without
            // adding an account.
            groups[WealthGroupKind.OtherAssets] = new WealthGroup(WealthGroupKind.OtherAssets,
                landing + (other?.Value ?? 0m), other?.Accounts ?? 0);
        }

        // Own and Owe agree with NetWorth by construction: Own − Owe IS NetWorth.
        // Owe is the accounts' debits, plus whatever of the left-over residual went negative.
        var owes = -typed.Where(v => v.Value < 0).Sum(v => v.Value) + Math.Max(0m, -landing);
        // Example: headline 1000, one card at −300 and a landing of 0 give owes 300 and own 1300,
        // so 1300 − 300 = 1000.
        var own = netWorth + owes;

        // Enum declaration order sets the card order on the page, so reordering WealthGroupKind
        // members reorders the cards.
        return new WealthOverview(netWorth, own, owes, groups.Values
            .Where(g => g.Accounts > 0 || g.Value != 0)   // empty groups do not earn a card
            .OrderBy(g => g.Kind)                   // the order the page deals them
            .ToList());
    }
}
