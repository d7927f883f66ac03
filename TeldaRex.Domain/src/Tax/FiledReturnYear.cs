using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Tax;

/// <summary>
/// One actual filed return (ITR): what was earned, what tax was paid, and how much of it was withheld
/// versus self-assessed.
/// </summary>
/// <param name="Year">Financial year the return covers.</param>
/// <param name="GrossIncome">Gross total income as filed (GTI).</param>
/// <param name="Deductions">Deductions claimed (Chapter VI-A).</param>
/// <param name="TaxableIncome">Total income after deductions.</param>
/// <param name="Tax">Tax on income as filed.</param>
/// <param name="Interest">Interest and penalties included in total tax as reported.</param>
/// <param name="Tds">TDS credited (26AS).</param>
/// <param name="Tcs">TCS credited.</param>
/// <param name="AdvanceTax">Advance tax paid (Challan 280).</param>
/// <param name="SelfAssessment">Self-assessment tax (Challan 281) — an unpaid-balance payment.</param>
/// <param name="Refund">Refund issued.</param>
/// <param name="BalancePayable">Balance tax payable.</param>
/// <param name="Salary">Salary income.</param>
/// <param name="CapitalGains">Short-term + long-term capital gains combined.</param>
/// <param name="OtherSources">Other sources income.</param>
/// <param name="Regime">Regime used on the return (null where unknown).</param>
/// <param name="FiledOn">Date the return was filed (null where not recorded).</param>
public sealed record FiledReturnYear(
    FinancialYear Year,
    TaxRegimeChoice? Regime,
    DateOnly? FiledOn,
    decimal GrossIncome,
    decimal Deductions,
    decimal TaxableIncome,
    decimal Tax,
    decimal Interest,
    decimal Tds,
    decimal Tcs,
    decimal AdvanceTax,
    decimal SelfAssessment,
    decimal Refund,
    decimal BalancePayable,
    decimal Salary,
    decimal CapitalGains,
    decimal OtherSources)
{
    /// <summary>Total taxes already paid during the year (TDS + TCS + advance tax + self-assessment).</summary>
    public decimal Paid => Tds + Tcs + AdvanceTax + SelfAssessment;

    /// <summary>Taxes deducted/collected at source (TDS + TCS) — the "withheld" portion.</summary>
    public decimal Withheld => Tds + Tcs;

    /// <summary>Average effective rate (tax ÷ gross income) as filed.</summary>
    public decimal EffectiveRate => GrossIncome > 0 ? Tax / GrossIncome : 0m;
}
