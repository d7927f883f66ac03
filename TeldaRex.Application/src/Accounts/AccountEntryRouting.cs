using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Accounts;

/// <summary>
/// One of the four common forms an account page offers: deposits, schemes, policies and loans
/// take balance entries, equity and alternatives take trades, metal takes metal purchases, and
/// bank and cash accounts take cash in / out.
/// </summary>
public enum EntryForm
{
    /// <summary>Deposits, retirement schemes, insurance policies and loans — <see cref="IAccountEntryService"/>.</summary>
    Balance,
    /// <summary>Savings, current, wallet and cash-fund accounts — the cash-flow form.</summary>
    Cash,
    /// <summary>Equity, PMS and alternative funds — the trade form.</summary>
    Trade,
    /// <summary>Precious metal and gold holdings — the metal form.</summary>
    Metal,
}

/// <summary>Which form each account gets, and what a typed description means on a balance book.</summary>
public static class AccountEntryRouting
{
    /// <summary>
    /// Shared arrays handed out as IReadOnlyList; callers must not cast them back and modify them.
    /// </summary>
    private static readonly AccountEntryKind[] DepositKinds =
        [AccountEntryKind.Deposit, AccountEntryKind.InterestCredited, AccountEntryKind.Withdrawal];

    /// <summary>
    /// Contributions stay split into the member's and the employer's, so each can be labelled and
    /// read back on its own.
    /// </summary>
    private static readonly AccountEntryKind[] RetirementKinds =
        [AccountEntryKind.Contribution, AccountEntryKind.EmployerContribution,
         AccountEntryKind.InterestCredited, AccountEntryKind.Withdrawal];

    private static readonly AccountEntryKind[] InsuranceKinds =
        [AccountEntryKind.Premium, AccountEntryKind.Withdrawal];

    // An outstanding loan is repaid in two parts the keeper must be able to split — the
    // principal edge of the EMI and the interest edge.
    private static readonly AccountEntryKind[] LoanKinds =
        [AccountEntryKind.EmiPrincipal, AccountEntryKind.EmiInterest];

    /// <summary>The kinds an account on this book accepts. Empty for books the page drives elsewhere.</summary>
    public static IReadOnlyList<AccountEntryKind> KindsFor(AccountType type, AssetClass assetClass) => type switch
    {
        AccountType.FixedDeposit or AccountType.RecurringDeposit => DepositKinds,
        AccountType.Ppf or AccountType.Nps or AccountType.Epf => RetirementKinds,
        AccountType.Insurance => InsuranceKinds,
        AccountType.Loan => LoanKinds,
        _ => assetClass switch
        {
            AssetClass.FixedIncome => DepositKinds,
            AssetClass.Retirement => RetirementKinds,
            AssetClass.Insurance => InsuranceKinds,
            _ => [],
        },
    };

    /// <summary>The form an account page offers, or null for accounts with their own page (credit cards).</summary>
    public static EntryForm? FormFor(AccountType type, AssetClass assetClass) =>
        assetClass is AssetClass.Bullion or AssetClass.DigitalGold or AssetClass.DigitalSilver
          || type is AccountType.GoldHolding or AccountType.DigitalMetal ? EntryForm.Metal
        : assetClass is AssetClass.EquityIndia or AssetClass.EquityInternational or AssetClass.UnlistedShares
          || type is AccountType.Equity ? EntryForm.Trade
        : KindsFor(type, assetClass).Count > 0 ? EntryForm.Balance
        : assetClass == AssetClass.Cash
          || type is AccountType.Savings or AccountType.Current or AccountType.Cash ? EntryForm.Cash
        : null;

    /// <summary>The kind a description was saved as — by its label, so "Interest credited — quarterly"
    /// still reads back as interest. Used to show what is on file, never to guess what was meant.</summary>
    public static AccountEntryKind? KindOf(AccountType type, AssetClass assetClass, string description)
    {
        // The first label that matches wins, so no label may be a prefix of another label followed
        // by " — " within one list.
        foreach (var kind in KindsFor(type, assetClass))
        {
            var label = Label(kind);
            // Ordinal and exact: a description typed with a different dash or case reads back as
            // null, not as a guess.
            if (description == label || description.StartsWith(label + " — ", StringComparison.Ordinal))
                return kind;
        }
        // Null also when the account takes no balance kinds, since the loop then has nothing to
        // try.
        return null;
    }

    /// <summary>
    /// The text is stored in descriptions and matched by KindOf, so renaming a label stops older
    /// entries reading back as that kind.
    /// </summary>
    public static string Label(AccountEntryKind kind) => kind switch
    {
        AccountEntryKind.Deposit => "Deposit",
        AccountEntryKind.InterestCredited => "Interest credited",
        AccountEntryKind.Contribution => "Your contribution",
        AccountEntryKind.EmployerContribution => "Employer contribution",
        AccountEntryKind.Withdrawal => "Withdrawal",
        AccountEntryKind.Premium => "Premium paid",
        AccountEntryKind.EmiPrincipal => "EMI — principal",
        AccountEntryKind.EmiInterest => "EMI — interest",
        _ => kind.ToString(),
    };
}
