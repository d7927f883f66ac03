using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>
/// Everything date-based here reads the local clock at each access, so figures can shift across
/// midnight.
/// </summary>
public sealed record BudgetSummary(
    BudgetPeriod Period,
    DateOnly From,
    DateOnly To,
    decimal OverallLimit,
    decimal OverallSpent,
    IReadOnlyList<BudgetLine> Lines,
    IReadOnlyList<BudgetTrendPoint> Trend)
{
    /// <summary>
    /// A zero or negative limit reads as no progress rather than dividing by zero; overspending is
    /// capped at 1, so use OverallIsOver to tell when the limit is passed.
    /// </summary>
    public double OverallProgress =>
        OverallLimit > 0 ? Math.Clamp((double)(OverallSpent / OverallLimit), 0d, 1d) : 0d;

    public bool OverallIsOver => OverallLimit > 0 && OverallSpent > OverallLimit;

    public NecessityTotals Needs { get; init; } = new(0, 0);

    public NecessityTotals Wants { get; init; } = new(0, 0);

    /// <summary>True when today falls inside the budgeted period, so a
    /// time-pace read applies.</summary>
    public bool IsCurrent => DateOnly.FromDateTime(DateTime.Today) is var d && d >= From && d <= To;

    /// <summary>
    /// Inclusive of both ends, so a one-day period with From equal to To gives 1, not 0.
    /// </summary>
    public int TotalDays => To.DayNumber - From.DayNumber + 1;

    public int ElapsedDays
    {
        get
        {
            var d = DateOnly.FromDateTime(DateTime.Today);
            if (d > To) return TotalDays;
            if (d < From) return 0;
            // Both ends count: on From this returns 1, so a period whose last day is today has
            // ElapsedDays equal to TotalDays and RemainingDays of zero.
            return d.DayNumber - From.DayNumber + 1;
        }
    }

    public int RemainingDays => Math.Max(0, TotalDays - ElapsedDays);

    /// <summary>Share of the period elapsed so far, 0–1.</summary>
    public double Elapsed => TotalDays > 0 ? Math.Clamp((double)ElapsedDays / TotalDays, 0d, 1d) : 0d;

    /// <summary>The conservative daily pace — what is left per remaining day — or
    /// <c>null</c> when there is no limit, no remaining day, or the limit is spent.</summary>
    public decimal? DailyAllowance =>
        OverallLimit > 0 && RemainingDays > 0 && OverallLimit > OverallSpent
            ? (OverallLimit - OverallSpent) / RemainingDays
            : null;
}
