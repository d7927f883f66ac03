namespace TeldaRex.Domain.Loans;

// How interest accrues on the outstanding balance.
public enum InterestMethod
{
    DailyReducing,
    /// <summary>
    /// MonthlyReducing recalculates on the balance once a month.
    /// </summary>
    MonthlyReducing
}
