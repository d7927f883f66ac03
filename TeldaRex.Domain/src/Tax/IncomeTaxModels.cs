namespace TeldaRex.Domain.Tax;

/// <summary>What one filed return took out of a year's pay and income.</summary>
/// <param name="Tax">Tax plus surcharge and cess.</param>
/// <param name="InterestAndFees">234A–F.</param>
/// <param name="Tds">TDS and TCS credited.</param>
/// <param name="SelfAssessmentTax">Tax paid with the return — not deducted by any employer or payer during the year.</param>
public sealed record FiledYear(
    TaxRegimeChoice? Regime,
    decimal Salary,
    decimal HouseProperty,
    decimal Business,
    decimal OtherSources,
    decimal ShortTermGains,
    decimal LongTermGains,
    decimal TotalIncome,
    decimal Tax,
    decimal InterestAndFees,
    decimal Tds,
    decimal AdvanceTax,
    decimal SelfAssessmentTax,
    decimal Refund);

/// <summary>A plan for the year still running: what tax the user has decided on, and what is already in.</summary>
/// <param name="Tax">Under the declared regime.</param>
/// <param name="TaxNew">Under the new regime, whether or not it is the ruling one — so the value of the choice is in view.</param>
/// <param name="TaxOld">Under the old regime, whether or not it is the ruling one.</param>
/// <param name="PaidBeforeYearEnd">Tax already paid before the year ends: what is in.</param>
public sealed record PlannedYear(
    DateOnly? AsOf,
    decimal Salary,
    decimal HouseProperty,
    decimal Business,
    decimal OtherSources,
    decimal ShortTermGains,
    decimal LongTermGains,
    decimal TotalIncome,
    decimal Tax,
    decimal TaxNew,
    decimal TaxOld,
    TaxRegimeChoice Regime,
    decimal PaidBeforeYearEnd);
