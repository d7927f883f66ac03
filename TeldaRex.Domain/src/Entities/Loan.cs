/*
 * Stores a household loan's terms and its links to an account, optional property, lender, paying
 * account and originating offer, and turns the terms into the LoanSpec that schedule code takes as
 * input. ToSpec passes the stored fields through unchanged, builds the rounding policy from
 * EmiDecimals with a fixed 2 as its second figure and midpoint rounding away from zero, and passes
 * EmiStartDate last. The fuller fine print lives in the separate Terms row.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Domain.Entities;

/// <summary>A loan held by the household, optionally tied to a property.</summary>
public class Loan : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid AccountId { get; set; }
    public Guid? PropertyId { get; set; }
    public Guid? InstitutionId { get; set; }
    public Guid? PayingAccountId { get; set; }
    public Guid? OfferId { get; set; }
    public required string Name { get; set; }
    public LoanKind Kind { get; set; }
    public string? MaskedAccountNumber { get; set; }
    public LoanStatus Status { get; set; }
    public decimal SanctionedAmount { get; set; }
    public int TenureMonths { get; set; }
    public decimal AnnualRatePercent { get; set; }
    public RateType RateType { get; set; }
    public DateOnly StartDate { get; set; }
    /// <summary>
    /// Defaults to the 5th and is handed to LoanSpec as the payment day.
    /// </summary>
    public int PaymentDay { get; set; } = 5;
    public string Currency { get; set; } = "INR";
    public DisbursementPolicy Disbursement { get; set; }
    public RepaymentPolicy Repayment { get; set; }
    public InterestMethod InterestMethod { get; set; }
    public DayCount DayCount { get; set; }
    public RateResetMode DefaultResetMode { get; set; }
    /// <summary>
    /// Becomes the first figure of the RoundingPolicy built in ToSpec; with midpoints rounded away
    /// from zero, 0 places turn 12345.5 into 12346.
    /// </summary>
    public int EmiDecimals { get; set; }
    /// <summary>
    /// Passed to LoanSpec as the final argument; left null when not set.
    /// </summary>
    public DateOnly? EmiStartDate { get; set; }
    public string? BorrowerSharesJson { get; set; }
    public DateOnly? CaughtUpTo { get; set; }
    public string? Notes { get; set; }

    public Account? Account { get; set; }
    public Property? Property { get; set; }
    public Institution? Institution { get; set; }
    public LoanTerms? Terms { get; set; }

    /// <summary>Builds the schedule input from this loan's stored terms.</summary>
    public LoanSpec ToSpec() => new LoanSpec(
        SanctionedAmount, AnnualRatePercent, TenureMonths, StartDate, PaymentDay,
        Repayment, InterestMethod, DayCount, DefaultResetMode,
        new RoundingPolicy(EmiDecimals, 2, MidpointRounding.AwayFromZero),
        EmiStartDate);
}
