using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>
/// The summary figures over the detected subscriptions. Only those
/// still active and not hidden count. The month is settled to its last
/// day so that what has already been charged and what still falls on
/// this month are the two halves of the same sum.
/// </summary>
public sealed record SubscriptionOverview(
    DateOnly Today,
    IReadOnlyList<DetectedSubscription> All)
{
    public IEnumerable<DetectedSubscription> Active =>
        All.Where(s => s.IsActive && !s.IsHidden);

    /// <summary>
    /// The first of the month plus a month less a day is always that month's last day, 28 to 31.
    /// </summary>
    private DateOnly MonthEnd => new DateOnly(Today.Year, Today.Month, 1).AddMonths(1).AddDays(-1);

    /// <summary>What has already been charged this month.</summary>
    public decimal PaidThisMonth => Active.Sum(s => s.PaidThisMonth);

    /// <summary>
    /// Whatever falls due this month and has not been charged yet, as each subscription's own DueBy
    /// counts it; a charge expected in an earlier month is not this month's.
    /// </summary>
    public decimal RemainingThisMonth => DueBy(MonthEnd) - DueBy(MonthEnd.AddDays(-MonthEnd.Day));

    /// <summary>
    /// Paid and remaining are kept as separate sums so a bill already paid this month is not
    /// counted again as due.
    /// </summary>
    public decimal DueThisMonth => PaidThisMonth + RemainingThisMonth;

    /// <summary>
    /// Null when nothing is active; ties fall to the earlier entry in All.
    /// </summary>
    public DetectedSubscription? NextPayment => Active.OrderBy(s => s.NextDue).FirstOrDefault();

    public decimal AnnualSpending => Active.Sum(s => s.AnnualCost);

    public int BillingCycles => Active.Select(s => s.Cycle).Distinct().Count();

    public decimal DueBy(DateOnly last) => Active.Sum(s => s.DueBy(last));
}
