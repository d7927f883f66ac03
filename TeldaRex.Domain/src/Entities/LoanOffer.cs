/*
 * Captures a lender's offer, with amount, rate, tenure, repayment style, fees and insurance, so it
 * can be compared, and projects it into a LoanSpec for schedule math before any loan exists.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Domain.Entities;

/// <summary>A lender's offer being compared before it becomes a loan.</summary>
public class LoanOffer : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid? PropertyId { get; set; }
    public Guid? InstitutionId { get; set; }
    public required string Name { get; set; }
    public LoanKind Kind { get; set; }
    public decimal Amount { get; set; }
    public decimal AnnualRatePercent { get; set; }
    public RateType RateType { get; set; }
    public string? Benchmark { get; set; }
    public decimal? SpreadPercent { get; set; }
    public int TenureMonths { get; set; }
    public RepaymentPolicy Repayment { get; set; }
    public InterestMethod InterestMethod { get; set; }
    public decimal ProcessingFee { get; set; }
    public decimal OtherFees { get; set; }
    public decimal InsurancePremium { get; set; }
    public bool InsuranceFinanced { get; set; }
    public bool InsuranceRecurring { get; set; }
    public decimal? PrepaymentChargePercent { get; set; }
    public decimal? ForeclosureChargePercent { get; set; }
    /// <summary>
    /// Id of the loan made from this offer, the counterpart of Loan.OfferId.
    /// </summary>
    public Guid? ConvertedLoanId { get; set; }
    public string? Notes { get; set; }

    public Property? Property { get; set; }
    public Institution? Institution { get; set; }

    /// <summary>
    /// Start date and payment day come from the caller because an offer stores neither; the day
    /// count is fixed to Actual365, rate resets to keeping the EMI and adjusting tenure, and the
    /// last two arguments, rounding policy and EMI start date in Loan.ToSpec's order, are null.
    /// </summary>
    public LoanSpec ToSpec(DateOnly start, int paymentDay) => new LoanSpec(
        Amount, AnnualRatePercent, TenureMonths, start, paymentDay,
        Repayment, InterestMethod, DayCount.Actual365, RateResetMode.KeepEmiAdjustTenure,
        null, null);
}
