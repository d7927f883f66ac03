namespace TeldaRex.Application.Budgeting;

using TeldaRex.Domain.Enums;

/// <summary>One stored amount, before it has been resolved against the rest.</summary>
public readonly record struct BudgetEntry(
	DateOnly Month, BudgetAmountKind Kind, decimal Amount);

/// <summary>
///     What a (category, month) cell costs.
///     A standing amount carries forward until it is changed; an exception applies to
///     exactly one month and never carries. An exception that is zero means "nothing this
///     month" and must survive, which is why the two are resolved separately.
/// </summary>
public static class BudgetResolver
{
	/// <summary>
	/// Any exception for the month wins outright. Otherwise the latest standing entry on or before
	/// the month applies, and a standing amount of zero or less resolves to None.
	/// </summary>
	public static (decimal Amount, BudgetCellSource Source) Resolve(
		IEnumerable<BudgetEntry> entries, DateOnly month)
	{
		// Entries are compared on first-of-month dates, so any day of the month finds the same
		// cell.
		month = MonthOf(month);

		BudgetEntry? standing = null;
		foreach (var entry in entries)
		{
			if (entry.Kind == BudgetAmountKind.Exception)
			{
				if (entry.Month == month)
				{
					return (entry.Amount, BudgetCellSource.Exception);
				}

				continue;
			}

			// A later standing entry replaces an earlier one; on equal months the first one seen
			// is kept.
			if (entry.Month <= month &&
				(standing == null || entry.Month > standing.Value.Month))
			{
				standing = entry;
			}
		}

		return standing != null && standing.Value.Amount > 0
			? (standing.Value.Amount, BudgetCellSource.Standing)
			: (0m, BudgetCellSource.None);
	}

	/// <summary>The figure the prediction works from: standing only, never an exception.</summary>
	public static decimal StandingFor(IEnumerable<BudgetEntry> entries, DateOnly month) =>
		Resolve(entries.Where(e => e.Kind == BudgetAmountKind.Standing), month).Amount;

	public static DateOnly MonthOf(DateOnly date) => new(date.Year, date.Month, 1);

	/// <summary>Twelve months in display order, from the month the year begins.</summary>
	public static IReadOnlyList<DateOnly> YearOf(DateOnly date, BudgetYearStart start)
	{
		// The start value doubles as the month number, 1 to 12. Example: start 4 with a February
		// date gives April of the previous year through March.
		var first = (int)start;
		var year = date.Month >= first ? date.Year : date.Year - 1;
		var from = new DateOnly(year, first, 1);

		return Enumerable.Range(0, 12).Select(i => from.AddMonths(i)).ToList();
	}
}
