using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;
/// <summary>
/// Input for creating a recurring bill: Frequency sets how often it repeats, and FirstDue is the
/// first date a payment falls due.
/// </summary>
public sealed record PropertyBillInput(
    string Description,
    decimal Amount,
    Guid AccountId,
    ScheduleFrequency Frequency,
    DateOnly FirstDue,
    string? Notes = null);

/// <summary>One observation of a property's equity split at a point in time.</summary>
public sealed record FundingPoint(DateOnly Date, decimal Own, decimal Loan)
{
    /// <summary>Total equity at this point — invariant to the funding split.</summary>
    public decimal Total => Own + Loan;
}
