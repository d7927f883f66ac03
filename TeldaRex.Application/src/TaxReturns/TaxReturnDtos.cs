namespace TeldaRex.Application.TaxReturns;

/// <summary>Outcome of importing a tax return.</summary>
public sealed record TaxImportResult(
    bool AlreadyImported,
    bool ReplacedExisting,
    int AssessmentYearStart)
{
    /// <summary>
    /// Second year is shown as two digits, zero-padded: 2024 gives "AY 2024-25", 2099 gives "AY
    /// 2099-00".
    /// </summary>
    public string AssessmentYearLabel => $"AY {AssessmentYearStart}-{(AssessmentYearStart + 1) % 100:00}";
}

/// <summary>One row of the tax estimate breakdown.</summary>
public sealed record TaxSectionLine(string Code, string Name, decimal Income, string RateLabel, decimal Tax);

/// <summary>
/// The estimated tax position for one financial year.
/// </summary>
public sealed record CurrentTaxPosition(
    int FinancialYearStart,
    bool HasData,
    IReadOnlyList<TaxSectionLine> Lines,
    decimal TotalTaxableIncome,
    decimal EstimatedTax)
{
    /// <summary>
    /// Same two-digit suffix rule as the assessment label.
    /// </summary>
    public string FinancialYearLabel => $"FY {FinancialYearStart}-{(FinancialYearStart + 1) % 100:00}";
    /// <summary>
    /// Assessment year is the financial year plus one: FY 2024-25 maps to AY 2025-26.
    /// </summary>
    public string AssessmentYearLabel => $"AY {FinancialYearStart + 1}-{(FinancialYearStart + 2) % 100:00}";
}
