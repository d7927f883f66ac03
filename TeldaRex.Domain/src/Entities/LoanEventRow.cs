/*
 * Persists one loan event and converts it with ToEvent into the LoanEvent value the loan code
 * works with, carrying its id, kind, date, status, amount, rate, modes, charges, note and
 * superseded id.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Domain.Entities;

/// <summary>A stored loan event: disbursement, prepayment, rate change and the like.</summary>
public class LoanEventRow : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid LoanId { get; set; }
    public LoanEventKind Kind { get; set; }
    public DateOnly Date { get; set; }
    public LoanEventStatus Status { get; set; }
    public decimal Amount { get; set; }
    public decimal? NewAnnualRatePercent { get; set; }
    public RateResetMode? ResetMode { get; set; }
    public PrepaymentMode? PrepaymentMode { get; set; }
    public decimal Charges { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Id of an earlier event this one replaces; ToEvent passes it through.
    /// </summary>
    public Guid? SupersedesId { get; set; }
    /// <summary>
    /// DemandId and the three transaction ids stay on the row only; ToEvent does not pass them, nor
    /// LoanId or HouseholdId.
    /// </summary>
    public Guid? DemandId { get; set; }
    public Guid? ScheduledTransactionId { get; set; }
    public Guid? PrincipalTransactionId { get; set; }
    public Guid? InterestTransactionId { get; set; }

    public Loan? Loan { get; set; }
    public BuilderDemand? Demand { get; set; }

    public LoanEvent ToEvent() => new LoanEvent(
        Id, Kind, Date, Status, Amount, NewAnnualRatePercent, ResetMode,
        PrepaymentMode, Charges, Note, SupersedesId);
}
