namespace TeldaRex.Application.Budgeting;

/// <summary>
/// Spending inside a budget period from <see cref="From"/> to <see cref="To"/> against that
/// period's limit.
/// </summary>
public sealed record BudgetPeriodResult(DateOnly From, DateOnly To, decimal Limit, decimal Spent)
{
    /// <summary>True when a limit is set, i.e. there is something to track against.</summary>
    public bool HasLimit => Limit > 0;

    /// <summary>Spend against the limit, for the bar's width. Zero without a limit.</summary>
    public double Progress => HasLimit ? (double)(Spent / Limit) : 0;

    /// <summary>True when a limit is set and the spend is past it.</summary>
    public bool IsOver => HasLimit && Spent > Limit;
}
