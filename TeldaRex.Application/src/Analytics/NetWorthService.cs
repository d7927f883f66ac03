using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Analytics;

public sealed class NetWorthService
{
    private readonly ITeldaRexDbContext _db;
    private readonly AssetAllocationService _allocation;

    public NetWorthService(ITeldaRexDbContext db, AssetAllocationService allocation)
    {
        _db = db; _allocation = allocation;
    }

    public async Task<NetWorthSummary> GetSummaryAsync(Guid householdId, CancellationToken ct = default)
    {
        // Current total and its asset-class breakdown, taken from the allocation.
        var allocation = await _allocation.GetAllocationAsync(householdId, ct);
        // Largest asset class first.
        var slices = allocation.Rows
            .Select(r => new AssetClassSlice(r.AssetClass, r.CurrentValue))
            .OrderByDescending(s => s.Value)
            .ToList();

        // Per-account breakdown, folded across asset classes exactly as the
        // class totals are above, for the household's own accounts.
        var accountIds = await _db.Accounts
            .Where(a => a.HouseholdId == householdId)
            .Select(a => a.Id)
            .ToListAsync(ct);

        // An account appearing under several asset classes has its values added together; accounts
        // outside the household's list are dropped.
        var accountValues = allocation.Rows
            .SelectMany(r => r.Accounts)
            .Where(a => accountIds.Contains(a.AccountId))
            .GroupBy(a => a.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.CurrentValue));

        // The current total is the allocation's own figure, not re-summed from
        // the parts above.
        var total = allocation.TotalCurrent;

        var trend = await TrendAsync(householdId, total, ct);

        // Last month-end total, for the month-over-month change. Null when it
        // cannot be read from snapshots.
        return new NetWorthSummary(total, slices, trend)
        {
            AccountValues = accountValues,
            LastMonthEnd = await LastMonthEndAsync(householdId, allocation, ct),
        };
    }

    // The total as of the end of last month: every account's and manual asset's
    // newest snapshot on or before that date, plus each credit card's balance
    // from its transactions up to that date (counted only while it is owed).
    private async Task<decimal?> LastMonthEndAsync(Guid householdId, AssetAllocation current, CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Day one of this month minus a day gives the last day of the previous month, e.g. 15
        // March gives 28 or 29 February.
        var lastMonthEnd = new DateOnly(today.Year, today.Month, 1).AddDays(-1);

        var cardIds = await _db.Accounts
            .Where(a => a.HouseholdId == householdId && a.Type == AccountType.CreditCard)
            .Select(a => a.Id)
            .ToListAsync(ct);

        // Each account's and manual asset's own latest snapshot as of month-end,
        // chosen by SnapshotOrder.NewestFirst. Card snapshots are left out: cards
        // are valued from their transactions below.
        var wealth = await _db.ValuationSnapshots
            .Where(v => v.HouseholdId == householdId
                     && v.AsOfDate <= lastMonthEnd
                     && (v.AccountId == null || !cardIds.Contains(v.AccountId.Value)))
            .ToListAsync(ct);
        var snapshotValues = wealth
            .GroupBy(v => (v.AccountId ?? v.ManualAssetId).Value)
            .ToDictionary(g => g.Key, g => SnapshotOrder.NewestFirst(g).First().Value);

        // Every non-card account in the current allocation must have a snapshot
        // by month-end; otherwise there is no figure to report.
        var currentAccountIds = current.Rows.SelectMany(r => r.Accounts).Select(a => a.AccountId).Where(id => !cardIds.Contains(id));
        // Also null when no account or manual asset has any snapshot by month-end, even if the
        // current allocation lists no non-card accounts.
        if (snapshotValues.Count == 0 || !currentAccountIds.All(snapshotValues.ContainsKey))
            return null;

        // Each card's balance up to month-end, counted only when it is owed.
        var cards = cardIds.Count == 0 ? 0m : (await _db.Transactions
            .Where(t => t.HouseholdId == householdId && cardIds.Contains(t.AccountId) && t.PostedDate <= lastMonthEnd)
            .Select(t => new { t.AccountId, t.Amount })
            .ToListAsync(ct))
            .GroupBy(t => t.AccountId)
            .Sum(g => Math.Min(0, g.Sum(t => t.Amount)));

        return snapshotValues.Values.Sum() + cards;
    }

    // Monthly net worth: the snapshot trend (card snapshots left out) with each
    // card's balance up to the month-end added, counted only when it is owed.
    private async Task<List<NetWorthPoint>> TrendAsync(Guid householdId, decimal total, CancellationToken ct)
    {
        var cardIds = await _db.Accounts
            .Where(a => a.HouseholdId == householdId && a.Type == AccountType.CreditCard)
            .Select(a => a.Id)
            .ToListAsync(ct);

        var snapshots = await _db.ValuationSnapshots
            .Where(v => v.HouseholdId == householdId
                     && (v.AccountId == null || !cardIds.Contains(v.AccountId.Value)))
            .ToListAsync(ct);

        var cardCharges = cardIds.Count == 0
            ? new List<CardCharge>()
            : await _db.Transactions
                .Where(t => t.HouseholdId == householdId && cardIds.Contains(t.AccountId))
                .Select(t => new CardCharge(t.AccountId, t.PostedDate, t.Amount))
                .ToListAsync(ct);

        var points = BuildTrend(snapshots);
        for (var i = 0; i < points.Count; i++)
        {
            var asOf = points[i].AsOf;
            // Cards are re-summed from every transaction up to each point's date, not just that
            // month's, so each point carries the running balance as of then.
            var cards = cardCharges
                .Where(t => t.PostedDate <= asOf)
                .GroupBy(t => t.AccountId)
                .Sum(g => Math.Min(0, g.Sum(t => t.Amount)));
            points[i] = points[i] with { Value = points[i].Value + cards };
        }

        // Anchor the most recent point to the live total so the chart's last month
        // reflects newly-imported data, without rewriting any earlier month.
        if (points.Count > 0 || total != 0)
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Last day of the current month, e.g. 15 April gives 30 April.
            var thisMonthEnd = new DateOnly(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);
            // A point already dated at or past this month-end is overwritten with the live total;
            // otherwise a new point for this month-end is appended, so earlier months keep their
            // snapshot values.
            if (points.Count > 0 && points[^1].AsOf >= thisMonthEnd)
                points[^1] = points[^1] with { Value = total };
            else
                points.Add(new NetWorthPoint(thisMonthEnd, total));
        }

        return points;
    }

    // One point per month that has a snapshot: at each month-end, the sum of every
    // account's and manual asset's newest snapshot on or before that date.
    private static List<NetWorthPoint> BuildTrend(IReadOnlyList<ValuationSnapshot> snapshots)
    {
        if (snapshots.Count == 0)
            return [];

        // Months come only from snapshot dates, so a month with no snapshot of any kind gets no
        // point even if card transactions posted in it.
        var months = snapshots.Select(v => new DateOnly(v.AsOfDate.Year, v.AsOfDate.Month, 1)).Distinct().OrderBy(d => d).ToList();
        var points = new List<NetWorthPoint>();
        foreach (var month in months)
        {
            var monthEnd = month.AddMonths(1).AddDays(-1);
            var valueAsOf = snapshots.Where(v => v.AsOfDate <= monthEnd)
                .GroupBy(v => v.AccountId ?? v.ManualAssetId)
                .Sum(g => SnapshotOrder.NewestFirst(g).First().Value);
            points.Add(new NetWorthPoint(monthEnd, valueAsOf));
        }

        return points;
    }

    private sealed record CardCharge(Guid AccountId, DateOnly PostedDate, decimal Amount);
}
