namespace TeldaRex.Domain.Loans;

// The day-count convention for interest.
public enum DayCount
{
    Actual365,
    /// <summary>
    /// Thirty360 counts each month as 30 days in a 360-day year.
    /// </summary>
    Thirty360  // 30 days per month
}
