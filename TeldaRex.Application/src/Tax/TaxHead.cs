namespace TeldaRex.Application.Tax;

/// <summary>Indian tax heads used to group liability by income source.</summary>
public enum TaxHead
{
    /// <summary>
    /// Each value is one income source, so one amount should be assigned to only one head.
    /// </summary>
    Salary,
    Rent,
    Business,
    Interest,
    Dividends,
    OtherIncome,
    EquityShort,
    EquityLong,
    SlabGains,
    OtherLong
}
