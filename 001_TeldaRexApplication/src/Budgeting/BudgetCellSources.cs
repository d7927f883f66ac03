namespace TeldaRex.Application.Budgeting;

using TeldaRex.Domain.Enums;

/// <summary>
/// Which cell sources count as already planned and cannot simply be overwritten.
/// </summary>
public static class BudgetCellSources
{
	/// <summary>
	///     A cell that is already planned for, rather than one that is still open
	///     to be set. A rollover funds the month it falls in, whether by the
	///     carry or by what the envelope was overdrawn, so neither can be undone
	///     by typing over the figure.
	/// </summary>
	public static bool IsPlannedFor(this BudgetCellSource source) =>
		source is BudgetCellSource.Rollover or BudgetCellSource.ExceptionRollover;
}
