namespace TeldaRex.Domain.Enums;

public enum SecurityKind
{
    Unknown = 0,
    Equity = 1,
    MutualFund = 2,
    Etf = 3,
    Bond = 4,
    /// <summary>
    /// Held as a security, unlike the gram balances of AccountType.
    /// </summary>
    Gold = 5,   // gold held as a security
    Silver = 6  // silver held as a security
}
