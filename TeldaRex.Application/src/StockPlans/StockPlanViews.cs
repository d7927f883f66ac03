/*
 * Read-only views of a stock grant and its vests; the unit totals are recomputed from the vest
 * list by status on every access.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.StockPlans;

public sealed record GrantView(
	Guid Id,
	Guid AccountId,
	string AccountName,
	string Symbol,
	string CompanyName,
	string? GrantNumber,
	DateOnly GrantDate,
	DateOnly? AcceptedDate,
	decimal TotalUnits,
	string Currency,
	GrantStatus Status,
	string? Notes,
	IReadOnlyList<VestView> Vests)
{
	public decimal VestedUnits => Vests.Where(v => v.Status == VestStatus.Vested).Sum(v => v.Units);
	public decimal ForfeitedUnits => Vests.Where(v => v.Status == VestStatus.Forfeited).Sum(v => v.Units);
	public decimal UnvestedUnits => Vests.Where(v => v.Status == VestStatus.Scheduled).Sum(v => v.Units);
	/// <summary>
	/// Takes the first Scheduled vest in list order, so it is the earliest only when Vests is
	/// sorted by date; null when none is scheduled.
	/// </summary>
	public VestView? NextVest => Vests.FirstOrDefault(v => v.Status == VestStatus.Scheduled);
	public int DueCount => Vests.Count(v => v.IsDue);
}

public sealed record VestDraft(Guid? Id, DateOnly Date, decimal Units);
