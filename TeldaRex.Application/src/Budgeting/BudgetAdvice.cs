namespace TeldaRex.Application.Budgeting;

using TeldaRex.Application.ScheduledTransactions;
using TeldaRex.Domain.Enums;

/// <summary>What is left to spend this month, and what to move where.</summary>
public sealed record BudgetLeft(decimal Left, decimal SubscriptionsDue, decimal? PerDay);

/// <summary>One envelope funds another.</summary>
public sealed record BudgetMove(BudgetLine Over, decimal OverBy, BudgetLine From, decimal Amount);

/// <summary>
/// Budget arithmetic over a summary and its lines: what is left to spend, and which envelope should
/// cover the one most over.
/// </summary>
public static class BudgetAdvice
{
	/// <summary>
	///     Left to spend: the plan, less what has already been spent and less what
	///     the watched schedules are due to move out by month end.
	///     PerDay runs off the remaining calendar days, or is null without a limit.
	/// </summary>
	public static BudgetLeft LeftToSpend(
		BudgetSummary summary, SubscriptionOverview? subscriptions)
	{
		// The schedules are still due only during the current month.
		var due = summary.IsCurrent && subscriptions != null
			? subscriptions.DueBy(summary.To)
			: 0m;

		// Can go negative when spending plus due schedules exceed the limit. Example: limit 2000,
		// spent 1500, due 300 gives 200.
		var left = summary.OverallLimit - summary.OverallSpent - due;
		// Null rather than zero or negative when nothing is left or the month has no days
		// remaining, which also keeps the division off a zero divisor.
		decimal? perDay = left > 0 && summary.RemainingDays > 0
			? left / summary.RemainingDays
			: null;

		return new BudgetLeft(left, due, perDay);
	}

	/// <summary>
	///     What the schedules take out this month, by category. A transfer takes
	///     nothing out of a category, so there is nothing for it to commit.
	/// </summary>
	public static IReadOnlyDictionary<Guid, decimal> Committed(
		IEnumerable<ScheduledTransactionDto> schedules, DateOnly to) =>
		schedules.Where(s => s.CategoryId != null && s.DueDate <= to).GroupBy(s => s.CategoryId!.Value)
			.ToDictionary(g => g.Key, g => g.Sum(s => Math.Abs(s.Amount)));

	/// <summary>
	///     Who should give, and how much. The most over envelope is the one to move
	///     money into, from the envelope that could best give without going itself:
	///     discretionary first, needs last, what the schedules will claim
	///     back not at all.
	/// </summary>
	public static BudgetMove? Suggest(
		IReadOnlyList<BudgetLine> lines, IReadOnlyDictionary<Guid, decimal> committed)
	{
		// Only leaves can be over; a parent's figures would count its children's overspend a
		// second time.
		var leaves = lines.Where(l => !l.HasChildren).ToList();

		// Ties on overspend keep list order, so the earlier line wins.
		var over = leaves.Where(l => l.IsOver).OrderByDescending(l => l.Spent - l.Limit)
			.FirstOrDefault();
		if (over == null)
		{
			// Nothing is over, so there is no move to suggest.
			return null;
		}

		// Never moved. The loan schedules land there, so it is already accounted for.
		var loans = lines.FirstOrDefault(l => l.Name == "Loans")?.CategoryId;

		// A parent gives only its own slice, a leaf without a limit gives nothing, and what
		// schedules will claim is subtracted first. Essential sorts after the rest, then the
		// largest giver comes first.
		var from = lines
			.Where(l => l != over && l.CategoryId != loans &&
				(loans == null || l.ParentId != loans) && !l.FromSchedule && !l.IsOver)
			.Select(l => (line: l,
				given: (l.HasChildren ? l.OwnLimit - l.OwnSpent :
					l.HasLimit ? l.Remaining : 0m) -
					(l.CategoryId is { } id ? committed.GetValueOrDefault(
						id) : 0m)))
			.Where(d => d.given > 0)
			.OrderBy(d => d.line.Necessity == CategoryNecessity.Need ? 1 : 0)
			.ThenByDescending(d => d.given)
			.FirstOrDefault();

		// Rounded up to the next hundred, and never more than the donor can afford:
		// its own Remaining, less anything the schedules are about to take from it.
		var overBy = over.Spent - over.Limit;
		// With no donor the move still reports the overspend, but From is null and Amount is zero.
		// Example: over by 130 rounds up to 200, capped at a donor giving 150.
		return from.line != null
			? new(over, overBy, from.line, Math.Min(from.given,
				Math.Ceiling(overBy / 100) * 100))
			: new(over, overBy, null!, 0);
	}
}
