/*
 * Read-side records for a return: its summary amounts, form, regime and PDF-match flag, plus one
 * deduction per section, with labels derived from the assessment-year start.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.TaxReturns;

/// <summary>One Chapter VI-A deduction line.</summary>
public sealed record TaxDeductionView(string Section, decimal Amount);

/// <summary>
/// The read shape of a return.
/// </summary>
public sealed record TaxReturnSummary(
    Guid Id,
    int AssessmentYearStart,
    ItrFormType FormType,
    TaxRegime Regime,
    decimal GrossTotalIncome,
    decimal TotalIncome,
    decimal NetTaxLiability,
    decimal TotalTaxesPaid,
    decimal RefundDue,
    decimal BalancePayable,
    bool PdfMatched)
{
    /// <summary>
    /// Start 2025 gives "AY 2025-26"; modulo 100 keeps two digits, so 2099 gives "AY 2099-00".
    /// </summary>
    public string AssessmentYearLabel =>
        $"AY {AssessmentYearStart}-{(AssessmentYearStart + 1) % 100:00}";

    /// <summary>
    /// The financial year precedes the assessment year: start 2025 gives "FY 2024-25".
    /// </summary>
    public string FinancialYearLabel =>
        $"FY {AssessmentYearStart - 1}-{AssessmentYearStart % 100:00}";
}
