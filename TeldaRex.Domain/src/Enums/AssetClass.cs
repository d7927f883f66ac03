namespace TeldaRex.Domain.Enums;

public enum AssetClass
{
    Unknown = 0,
    Cash = 1,
    EquityIndia = 2,
    EquityInternational = 3,
    MutualFund = 4,
    FixedIncome = 5,   // FDs, RDs, debt funds
    Bullion = 6,       // gold, silver held physically
    RealEstate = 7,
    UnlistedShares = 8,
    Retirement = 9,    // NPS, EPF, PPF
    Insurance = 10,    // cash value of insurance policies
    Other = 11,
    /// <summary>
    /// Both digital classes are gram balances, not securities.
    /// </summary>
    DigitalGold = 12,   // gold held as a platform gram balance
    DigitalSilver = 13, // silver held as a platform gram balance
    Liability = 14      // money owed: loans and credit cards
}
