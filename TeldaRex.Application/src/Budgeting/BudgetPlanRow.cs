using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>
/// One row of the budget plan: a category's planned amount for the displayed period, per
/// month.
/// </summary>
/// <param name="Own">
/// This category's own planned amount in each month, in calendar order — Jan through Dec,
/// or just the one month when a single month is displayed.
/// </param>
/// <param name="Totals">
/// The whole subtree's amount in each month, the same order as <paramref name="Own"/>: own
/// plus every descendant, leaf or parent alike.
/// </param>
public sealed record BudgetPlanRow(
    Guid CategoryId,
    Guid? ParentId,
    string Name,
    string? IconKey,
    CategoryNecessity? Necessity,
    bool HasChildren,
    IReadOnlyList<BudgetCell> Own,
    IReadOnlyList<decimal> Totals)
{
    /// <summary>The row across the whole displayed period: its own amounts plus every
    /// descendant's.</summary>
    public decimal YearTotal => Totals.Sum();

    /// <summary>The row's own planned amount across the whole displayed period, excluding
    /// descendants'.</summary>
    public decimal OwnYearTotal => Own.Sum(c => c.Amount);

    /// <summary>True when any of this row's own amounts derives from a schedule, so the
    /// planner can say the figure travels with the schedule rather than being a plan of its
    /// own.</summary>
    public bool FromSchedule => Own.Any(c => BudgetCellSources.IsPlannedFor(c.Source));

    /// <summary>
    /// True when the row is an income category.
    /// </summary>
    public bool IsIncome { get; init; }
}

/// <summary>One single-month cell: what a category is planned to cost in one month.</summary>
/// <param name="Amount">The whole planned amount for the month, exception included. Zero
/// when the category is planned nothing in that month.</param>
/// <param name="Standing">The standing plan alone, exception excluded. Defaults to zero.</param>
/// <param name="Source">Where the amount came from — shown so a scheduled amount is not
/// mistaken for a plan the member typed themselves.</param>
public sealed record BudgetCell(
    DateOnly Month,
    decimal Amount,
    BudgetCellSource Source,
    decimal Standing = 0)
{
    /// <summary>
    /// True when the month's amount carries a one-off exception, which the cell shows with a
    /// marker.
    /// </summary>
    public bool IsException => Source == BudgetCellSource.Exception;
}
