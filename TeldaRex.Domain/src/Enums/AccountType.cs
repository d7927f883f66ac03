namespace TeldaRex.Domain.Enums;

public enum AccountType
{
    /// <summary>
    /// Values are fixed explicitly; renumbering changes what stored rows mean.
    /// </summary>
    Unknown = 0,
    Savings = 1,
    Current = 2,
    CreditCard = 3,
    FixedDeposit = 4,
    RecurringDeposit = 5,
    Equity = 6,        // demat / stocks
    MutualFundFolio = 7,
    RsuAccount = 8,
    EsppAccount = 9,
    Nps = 10,
    Epf = 11,
    Ppf = 12,
    Insurance = 13,
    Loan = 14,
    Cash = 15,
    RealEstate = 16,
    /// <summary>
    /// Valued in grams, not in currency units.
    /// </summary>
    GoldHolding = 17,   // physical gold, valued in grams
    DigitalMetal = 18,  // digital metal held as a gram balance
    CreditCardSweep = 19 // its outflows are not real expenses
}
