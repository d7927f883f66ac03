namespace TeldaRex.Application.Budgeting;

/// <summary>
/// Limit and spend summed over one body's rows (see <see cref="BudgetLine"/>) for one of the
/// <see cref="Domain.Enums.CategoryNecessity"/> groups.
/// </summary>
public sealed record NecessityTotals(decimal Limit, decimal Spent);
