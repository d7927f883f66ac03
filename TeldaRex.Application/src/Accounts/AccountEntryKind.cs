namespace TeldaRex.Application.Accounts;

/// <summary>What a single entry on an account's balance was.</summary>
public enum AccountEntryKind
{
    /// <summary>
    /// The numeric values follow declaration order, so inserting a member in the middle renumbers
    /// every stored value after it.
    /// </summary>
    Deposit,
    InterestCredited,
    Contribution,
    EmployerContribution,
    Withdrawal,
    Premium,
    EmiPrincipal,
    EmiInterest,
}

