namespace TeldaRex.Domain.Loans;

// Whether a loan event is projected or has happened.
public enum LoanEventStatus
{
    Planned,
    /// <summary>
    /// Planned events are projections and Actual ones have happened.
    /// </summary>
    Actual
}
