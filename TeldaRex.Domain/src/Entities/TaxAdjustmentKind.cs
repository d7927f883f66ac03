namespace TeldaRex.Domain.Entities;

// What one adjustment line adds to (or takes off) the tax computation.
public enum TaxAdjustmentKind
{
    /// <summary>
    /// Income lines first, then deductions, then taxes paid and gains.
    /// </summary>
    Salary,
    Interest,
    Dividends,
    Rent,
    Business,
    OtherIncome,

    // A claimed deduction, under the line's Section.
    Deduction,

    // Tax already deducted or paid.
    Tds,
    TaxPaid,
    /// <summary>
    /// Needs GainClass and Date on the line.
    /// </summary>
    CapitalGain,
}
