using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Analytics;

public sealed class SpendingAnalyzer
{
    private readonly ITeldaRexDbContext _db;
    public SpendingAnalyzer(ITeldaRexDbContext db) => _db = db;

    /// <summary>
    /// Null means every account in the household. An empty collection matches no transaction, so
    /// the result is empty rather than unfiltered.
    /// </summary>
    private IQueryable<Transaction> Rows(Guid householdId, IReadOnlyCollection<Guid>? accounts)
        => accounts is null
            ? _db.Transactions.Where(t => t.HouseholdId == householdId)
            : _db.Transactions.Where(t => t.HouseholdId == householdId && accounts.Contains(t.AccountId));

    /// <summary>
    /// Ignores any account filter. Keys are only accounts with at least one debit in range; amounts
    /// are positive sums of debits, so a -30 and a -20 give 50.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetSpendByAccountAsync(
        Guid householdId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        return await _db.Transactions
            .Where(t => t.HouseholdId == householdId && t.PostedDate >= from && t.PostedDate <= to && t.Amount < 0 && t.Type != TransactionType.Transfer)
            .GroupBy(t => t.AccountId)
            .Select(g => new { Key = g.Key, Spent = -g.Sum(t => t.Amount) })
            .ToDictionaryAsync(x => x.Key, x => x.Spent, ct);
    }

    /// <summary>
    /// Both bounds are inclusive. Only debits count, reported as positive amounts.
    /// </summary>
    public async Task<IReadOnlyList<SpendingDay>> GetDailySpendAsync(Guid householdId, DateOnly from, DateOnly to, CancellationToken ct = default, IReadOnlyCollection<Guid>? accounts = null)
    {
        var days = await Rows(householdId, accounts)
            .Where(t => t.PostedDate >= from && t.PostedDate <= to && t.Amount < 0 && t.Type != TransactionType.Transfer)
            .GroupBy(t => t.PostedDate)
            .Select(g => new SpendingDay(g.Key, -g.Sum(t => t.Amount)))
            .ToListAsync(ct);
        return days.OrderBy(d => d.Date).ToList();   // sparse: only days with spend
    }

    // Per-day cashflow over every transaction type except internal
    // transfers: income (credits) and expense (debits) as posted - the
    // spending-heatmap counterpart for users tracking all money movement.
    public async Task<IReadOnlyList<DayCashflow>> GetDailyCashflowAsync(Guid householdId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Zero-amount transactions still create a day with both totals zero. A day with only
        // debits reports income 0.
        var days = await _db.Transactions
            .Where(t => t.HouseholdId == householdId && t.PostedDate >= from && t.PostedDate <= to && t.Type != TransactionType.Transfer)
            .GroupBy(t => t.PostedDate)
            .Select(g => new DayCashflow(
                g.Key,
                g.Where(t => t.Amount > 0).Sum(t => t.Amount),
                -g.Where(t => t.Amount < 0).Sum(t => t.Amount)))
            .ToListAsync(ct);
        return days.OrderBy(d => d.Date).ToList();
    }

    // SQL-side GROUP BY category (spending only, as a positive amount, with
    // the Uncategorized bucket for null CategoryId) - no whole-table
    // materialization just to report a total.
    public async Task<IReadOnlyList<CategorySpend>> GetCategoryBreakdownAsync(
        Guid householdId, DateOnly from, DateOnly to, CancellationToken ct = default, IReadOnlyCollection<Guid>? accounts = null)
    {
        // The left join keeps transactions whose CategoryId is null or matches no category,
        // collecting them under "Uncategorized". A real category with that name merges into the
        // same bucket.
        var cs = await Rows(householdId, accounts)
            .Where(t => t.PostedDate >= from && t.PostedDate <= to && t.Amount < 0 && t.Type != TransactionType.Transfer)
            .GroupJoin(_db.Categories, t => t.CategoryId, c => c.Id, (t, cs) => new { t, cs })
            .SelectMany(x => x.cs.DefaultIfEmpty(), (x, c) => new { x.t.Amount, Category = c != null ? c.Name : "Uncategorized" })
            .GroupBy(x => x.Category)
            .Select(g => new CategorySpend(g.Key, -g.Sum(x => x.Amount)))
            .ToListAsync(ct);
        return cs.OrderByDescending(r => r.Amount).ToList();
    }

    // Per-day category breakdown of spending for the heatmap's
    // click-a-day popup. Mirrors GetCategoryBreakdownAsync, grouped by
    // (date, category) - the client renders this into a per-date
    // dictionary; sparse days simply have no rows. Rows carry their
    // category's icon (null for uncategorized rows).
    public async Task<IReadOnlyList<DayCategorySpend>> GetDailyCategorySpendAsync(
        Guid householdId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var rows = await _db.Transactions
            .Where(t => t.HouseholdId == householdId && t.PostedDate >= from && t.PostedDate <= to && t.Amount < 0 && t.Type != TransactionType.Transfer)
            .GroupJoin(_db.Categories, t => t.CategoryId, c => c.Id, (t, cs) => new { t, cs })
            .SelectMany(x => x.cs.DefaultIfEmpty(), (x, c) => new { x.t.PostedDate, x.t.Amount, Category = c != null ? c.Name : "Uncategorized", IconKey = c != null ? c.IconKey : null })
            .GroupBy(x => new { x.PostedDate, x.Category, x.IconKey })
            .Select(g => new DayCategorySpend(g.Key.PostedDate, g.Key.Category, g.Key.IconKey, -g.Sum(x => x.Amount)))
            .ToListAsync(ct);
        // Ordered by amount across all days, not by date; the client groups by date itself.
        return rows.OrderByDescending(r => r.Amount).ToList();
    }

    // Income / expense per month, oldest -> newest, over `months` months
    // ending with the month containing `today` (local calendar - defaults
    // to DateOnly.FromDateTime(DateTime.Today)). Only months with activity
    // are emitted.
    public async Task<IReadOnlyList<CashflowMonth>> GetCashflowAsync(Guid householdId, int months = 12, CancellationToken ct = default, DateOnly? today = null, IReadOnlyCollection<Guid>? accounts = null)
    {
        var t = today ?? DateOnly.FromDateTime(DateTime.Today);
        // Snapped to the first of the month so every transaction in the current month passes the
        // start filter and month keys compare as first-of-month dates.
        var end = new DateOnly(t.Year, t.Month, 1);
        // months = 12 with today 2024-05-17 gives end 2024-05-01 and start 2023-06-01, twelve
        // month starts inclusive. months = 1 starts at end itself.
        var start = end.AddMonths(-(months - 1));

        // Transactions dated after the month of `today` are left out, so the series ends there.
        // The whole set is pulled into memory and grouped by month client-side.
        var rows = await Rows(householdId, accounts)
            .Where(t => t.PostedDate >= start && t.PostedDate < end.AddMonths(1) && t.Type != TransactionType.Transfer)
            .Select(t => new { t.PostedDate, t.Amount })
            .ToListAsync(ct);

        return rows.GroupBy(t => new DateOnly(t.PostedDate.Year, t.PostedDate.Month, 1))
                   .Select(g => new CashflowMonth(
                       g.Key,
                       Income: g.Where(x => x.Amount > 0).Sum(x => x.Amount),
                       Expense: -g.Where(x => x.Amount < 0).Sum(x => x.Amount)))
                   .OrderBy(m => m.Month).ToList();
    }
}
