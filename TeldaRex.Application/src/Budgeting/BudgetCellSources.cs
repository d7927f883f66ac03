namespace TeldaRex.Application.Budgeting;

using TeldaRex.Domain.Enums;

/// <summary>
/// Which cell sources count as already planned and cannot simply be overwritten.
/// </summary>
public static class BudgetCellSources
{
	/// <summary>
	///     A cell that is already planned for, rather than one that is still open
	///     to be set. A loan's schedule or a policy's premium funds the month it
	///     falls in, so the figure travels with that schedule rather than being a
	///     plan of the member's own.
	/// </summary>
	public static bool IsPlannedFor(this BudgetCellSource source) =>
		source is BudgetCellSource.Schedule or BudgetCellSource.Premium;
}
