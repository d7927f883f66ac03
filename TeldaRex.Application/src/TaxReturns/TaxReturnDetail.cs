using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.TaxReturns;

/// <summary>
/// Read model returned by <see cref="ITaxReturnReader"/> for the unified Taxes page. Mirrors
/// <see cref="TaxImportRow"/>'s scalar columns; <see cref="Deductions"/> is already mapped to
/// <see cref="TaxDeductionView"/> so handlers don't reach into Domain's entity types.
/// </summary>
public sealed record TaxReturnDetail(
    Guid Id,
    int AssessmentYearStart,
    ItrFormType FormType,
    TaxRegime Regime,
    string AssesseeName,
    string? Pan,
    string AckNumber,
    DateOnly? FiledOn,
    decimal SalaryIncome,
    decimal HousePropertyIncome,
    decimal ShortTermCapitalGains,
    decimal LongTermCapitalGains,
    decimal OtherSourcesIncome,
    decimal BusinessProfessionIncome,
    decimal GrossTotalIncome,
    decimal TotalDeductions,
    decimal ExemptIncome,
    decimal TotalIncome,
    decimal TaxOnTotalIncome,
    decimal Rebate87A,
    decimal Surcharge,
    decimal HealthEduCess,
    decimal GrossTaxLiability,
    decimal NetTaxLiability,
    decimal InterestAndFees,
    decimal TotalTaxAndInterest,
    decimal Tds,
    decimal Tcs,
    decimal AdvanceTax,
    decimal SelfAssessmentTax,
    decimal TotalTaxesPaid,
    decimal RefundDue,
    decimal BalancePayable,
    IReadOnlyList<TaxDeductionView> Deductions)
{
    /// <summary>
    /// "AY 2024-25" — AY N-(N+1) where N is the AY start, with the 2-digit short form for the end year.
    /// </summary>
    public string AssessmentYearLabel => $"AY {AssessmentYearStart}-{(AssessmentYearStart + 1) % 100:00}";

    /// <summary>"FY 2023-24" — FY is AY-1.</summary>
    public string FinancialYearLabel => $"FY {AssessmentYearStart - 1}-{AssessmentYearStart % 100:00}";

    /// <summary>Capital gains headline used by the View page (mirrors <see cref="TaxImportRow.IncomeFromInvestments"/>).</summary>
    public decimal IncomeFromInvestments => ShortTermCapitalGains + LongTermCapitalGains;
}
