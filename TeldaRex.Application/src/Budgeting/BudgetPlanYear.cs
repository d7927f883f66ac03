namespace TeldaRex.Application.Budgeting;

/// <summary>
/// The whole plan: one row per line, a month-total per month (the Total row), and the year
/// total. <see cref="NeedTotals"/> / <see cref="WantTotals"/> split the same months by
/// classification — the needs and wants matrices.
/// </summary>
public sealed record BudgetPlanYear(
    BudgetYearStart Start,
    IReadOnlyList<DateOnly> Months,
    IReadOnlyList<BudgetPlanRow> Rows,
    IReadOnlyList<decimal> MonthTotals,
    IReadOnlyList<decimal> NeedTotals,
    IReadOnlyList<decimal> WantTotals)
{
    /// <summary>
    /// Sums spending across all months; needs and wants are splits of the same months, so this
    /// total already includes both.
    /// </summary>
    public decimal YearTotal => MonthTotals.Sum();

    /// <summary>
    /// Spending only: a plan with income but no spending still counts as empty.
    /// </summary>
    public bool IsEmpty => YearTotal == 0m;

    /// <summary>Income rows of the plan, kept apart from the spending <see cref="Rows"/>.</summary>
    public IReadOnlyList<BudgetPlanRow> IncomeRows { get; init; } = [];

    /// <summary>One income amount per month, aligned with <see cref="Months"/>.</summary>
    public IReadOnlyList<decimal> IncomeTotals { get; init; } = [];

    /// <summary>
    /// An empty IncomeTotals sums to zero, so a plan without income rows reports no income.
    /// </summary>
    public decimal IncomeYearTotal => IncomeTotals.Sum();

    /// <summary>True when the income across the year is above zero.</summary>
    public bool HasIncome => IncomeYearTotal > 0m;

    /// <summary>Income minus spending, month by month: negative means over budget.</summary>
    public IReadOnlyList<decimal> LeftToSave => Months.Select((_, i) =>
        (i < IncomeTotals.Count ? IncomeTotals[i] : 0m) - MonthTotals[i]).ToList();
}
