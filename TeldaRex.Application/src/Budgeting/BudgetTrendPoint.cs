namespace TeldaRex.Application.Budgeting;

/// <summary>
/// One day on the month's running spend chart: <paramref name="Cumulative"/> is what had been
/// spent by the end of that day; <paramref name="Ideal"/> is how much the month's limit suggests
/// should have been spent by then.
/// </summary>
public sealed record BudgetTrendPoint(
    DateOnly Date,
    decimal Cumulative,
    decimal Ideal);
