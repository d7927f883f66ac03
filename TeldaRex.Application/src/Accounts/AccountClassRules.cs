using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// Retirement schemes (PPF, NPS, EPF) have a fixed asset class: a retirement scheme is retirement
/// money. Letting the user pick another class misfiles the account in allocation, tax and net worth.
/// Every other type keeps a class the user may choose, with a suggested default.
/// </summary>
public static class AccountClassRules
{
    /// <summary>The class a given type is bound to, or null when edit may still choose (every type
    /// other than the retirement schemes).</summary>
    public static AssetClass? FixedClass(AccountType type) => type switch
        {
        AccountType.Ppf or AccountType.Nps or AccountType.Epf => AssetClass.Retirement,
        _ => null,
    };

    /// <summary>The sensible default to offer when the type changes, leaving the current class alone
    /// for types that have no default of their own.</summary>
    public static AssetClass Suggested(AccountType type, AssetClass current) => FixedClass(type) ?? (type switch
    {
        AccountType.Savings or AccountType.Current or AccountType.Cash => AssetClass.Cash,
        AccountType.FixedDeposit or AccountType.RecurringDeposit => AssetClass.FixedIncome,
        AccountType.Equity => AssetClass.EquityIndia,
        AccountType.Insurance => AssetClass.Insurance,
        AccountType.CreditCard => AssetClass.Liability,
        AccountType.GoldHolding => AssetClass.Bullion,
        _ => current,
    });

    /// <summary>The class to actually save: over whatever the browser posted, so tampering or stale
    /// state can't put a retirement scheme under another class.</summary>
    public static AssetClass Enforce(AccountType type, AssetClass requested) => FixedClass(type) ?? requested;

    /// <summary>Moves retirement-scheme accounts that were saved under another class back to
    /// Retirement. Returns the number fixed.</summary>
    public static async Task<int> RepairAsync(ITeldaRexDbContext db, CancellationToken ct = default)
    {
        // The type test mirrors FixedClass; a scheme added there but not here is never repaired.
        var wrong = await db.Accounts
            .Where(a =>
                    (a.Type == AccountType.Epf || a.Type == AccountType.Nps || a.Type == AccountType.Ppf) && a.AssetClass != AssetClass.Retirement)
            .ToListAsync(ct);
        // Entities come back tracked, so setting the property is enough for SaveChangesAsync to
        // write it.
        foreach (var account in wrong)
            account.AssetClass = AssetClass.Retirement;
        // Skips the save round-trip when nothing was wrong; the count is still returned, so zero
        // means nothing changed.
        if (wrong.Count > 0)
            await db.SaveChangesAsync(ct);
        // Running it again after a successful save returns 0, so it can be called on every start.
        return wrong.Count;
    }
}
