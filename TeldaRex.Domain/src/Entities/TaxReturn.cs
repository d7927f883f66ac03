/*
 * One filed income-tax return as imported for a household member. It holds the income heads, the
 * tax computation, the taxes paid and the refund or balance, with its claimed deduction sections
 * as child lines. Only the assessment year is stored; the financial year and both labels are
 * derived from it.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

// A filed income-tax return, imported from the ITR JSON.
public class TaxReturn : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid? MemberId { get; set; } // null = the household filer
    public int AssessmentYearStart { get; set; }
    public ItrFormType FormType { get; set; }
    public TaxRegime Regime { get; set; }

    public required string AssesseeName { get; set; }
    public string? Pan { get; set; }
    public string? AckNumber { get; set; }
    public DateOnly? FiledOn { get; set; }

    // Income heads and the computation.
    public decimal SalaryIncome { get; set; }
    public decimal HousePropertyIncome { get; set; }
    public decimal ShortTermCapitalGains { get; set; }
    public decimal LongTermCapitalGains { get; set; }
    public decimal OtherSourcesIncome { get; set; }
    public decimal BusinessProfessionIncome { get; set; }
    public decimal GrossTotalIncome { get; set; }
    public decimal TotalDeductions { get; set; }
    public decimal ExemptIncome { get; set; }
    public decimal TotalIncome { get; set; }
    public decimal TaxOnTotalIncome { get; set; }
    public decimal Rebate87A { get; set; }
    public decimal Surcharge { get; set; }
    public decimal HealthEduCess { get; set; }
    public decimal GrossTaxLiability { get; set; }
    public decimal NetTaxLiability { get; set; }
    public decimal InterestAndFees { get; set; }
    public decimal TotalTaxAndInterest { get; set; }

    // Taxes paid.
    public decimal Tds { get; set; }
    public decimal Tcs { get; set; }
    public decimal AdvanceTax { get; set; }
    public decimal SelfAssessmentTax { get; set; }
    public decimal TotalTaxesPaid { get; set; }

    // Settlement: refund out, or balance in.
    public decimal RefundDue { get; set; }
    public decimal BalancePayable { get; set; }

    // Hash of the exact file imported.
    public required string SourceSha256 { get; set; }
    public string? RawJson { get; set; }

    public bool PdfMatched { get; set; }

    /// <summary>
    /// The assessment year follows the financial year it assesses. With AssessmentYearStart 2025,
    /// AssessmentYearEnd is 2026 and FinancialYearStart is 2024, so the labels read "AY 2025-26"
    /// and "FY 2024-25". The FY label's second part reuses AssessmentYearStart, because the
    /// financial year ends in that year.
    /// </summary>
    public int AssessmentYearEnd => AssessmentYearStart + 1;
    public int FinancialYearStart => AssessmentYearStart - 1;
    public string AssessmentYearLabel => $"AY {AssessmentYearStart}-{AssessmentYearEnd % 100:00}";
    public string FinancialYearLabel => $"FY {FinancialYearStart}-{AssessmentYearStart % 100:00}";

    /// <summary>
    /// Starts empty so that deduction lines can be added without a null check; each line points
    /// back through TaxReturnId.
    /// </summary>
    public ICollection<TaxDeductionLine> Deductions { get; set; } = new List<TaxDeductionLine>();
}
