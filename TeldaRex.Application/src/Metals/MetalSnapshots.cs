using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.Metals;

/// <summary>
/// Keeps the per-day value of digital metal accounts (<c>DigitalGold</c>,
/// <c>DigitalSilver</c>) as ordinary <see cref="ValuationSnapshot"/>s.
/// </summary>
/// <remarks>
/// The value on a date is the book cost of what the account's trades up to that date still hold,
/// so it can be redone for any set of days and comes out the same.
/// </remarks>
public static class MetalSnapshots
{
    internal static async System.Threading.Tasks.Task<
        List<(SecurityTransaction Trade, Account Account, string? Symbol)>> RowsAsync(
        ITeldaRexDbContext db, Guid householdId, Guid? accountId,
        CancellationToken ct)
    {
        var trades = db.SecurityTransactions.Where(t => t.HouseholdId == householdId);
        // A null account id means every metals account in the household.
        if (accountId is { } id)
            trades = trades.Where(t => t.AccountId == id);
        var rows = await (
            from t in trades
            join a in db.Accounts on t.AccountId equals a.Id
            where a.AssetClass == AssetClass.DigitalGold
                  || a.AssetClass == AssetClass.DigitalSilver
            join s in db.Securities on t.SecurityId equals s.Id into ss
            from s in ss.DefaultIfEmpty()
            select new { Trade = t, Account = a, Symbol = s != null ? s.Symbol : null })
            .ToListAsync(ct);
        return rows.Select(x => (x.Trade, x.Account, x.Symbol)).ToList();
    }

    /// <summary>
    /// <paramref name="symbol"/>'s purity, falling back to the metal's default when the symbol is
    /// unknown or names another metal.
    /// </summary>
    internal static MetalPurity PurityOf(string? symbol, Metal metal) =>
        MetalPurities.BySymbol(symbol) is { } p && p.Metal == metal ? p : MetalPurities.Default(metal);

    /// <summary>
    /// Rebuilds one account's snapshots on each of its trade dates and on each date that already
    /// has a snapshot, up to its last trade (or <paramref name="through"/>, if later). The value for
    /// a date is the cost of what is still held after every trade up to that date.
    /// </summary>
    /// <param name="through">
    /// A later date up to which existing snapshots are re-marked too, even when nothing has been
    /// traded since.
    /// </param>
    /// <returns>How many snapshots were written or corrected; they are saved when there are any.</returns>
    public static async Task<int> RebuildAsync(ITeldaRexDbContext db,
        Guid householdId, Guid accountId, CancellationToken ct = default, DateOnly? through = null)
    {
        // Ordering by date then id gives the lot replay a fixed sequence when several trades share
        // a date.
        var trades = (await RowsAsync(db, householdId, accountId, ct))
            .Select(x => x.Trade)
            .OrderBy(t => t.TradeDate).ThenBy(t => t.Id).ToList();
        // Without trades or a through date there is no date range to cover, so nothing is touched.
        if (trades.Count == 0 && through is null) return 0;

        // Existing snapshots up to the later of the last trade and the requested date are
        // re-marked as well, so a series is carried past the last trade.
        var last = trades.Count > 0 ? trades[^1].TradeDate : through!.Value;
        if (through is { } end && end > last) last = end;
        var confirmed = await db.ValuationSnapshots
            .Where(v => v.AccountId == accountId && v.AsOfDate <= last)
            .Select(v => v.AsOfDate).ToListAsync(ct);

        var changed = 0;
        // Dates are merged, deduplicated and visited in order, so a date that has both a snapshot
        // and trades is written once; each value is computed from all trades up to that date, so
        // the order does not change the result.
        foreach (var asOf in confirmed.Concat(trades.Select(t => t.TradeDate)).Distinct().Order())
            if (await WriteAsync(db, householdId, accountId, asOf, ValueOn(trades, asOf), ct))
                changed++;
        // A single save covers every write in this account; nothing is saved when no snapshot
        // changed.
        if (changed > 0) await db.SaveChangesAsync(ct);
        return changed;
    }

    /// <summary>
    /// The book value, rounded to two places, of what one account's trades up to
    /// <paramref name="date"/> still hold.
    /// </summary>
    public static decimal ValueOn(
        IReadOnlyList<SecurityTransaction> trades, DateOnly date) =>
        Math.Round(
            OpenCost(trades.Where(t => t.TradeDate <= date)),
            2);

    /// <summary>
    /// Rebuilds the snapshots for <b>every</b> metals account; true when any snapshot moved.
    /// </summary>
    public static async Task<bool> RebuildAllAsync(ITeldaRexDbContext db, CancellationToken ct = default)
    {
        var accounts = await db.Accounts
            .Where(a => a.AssetClass == AssetClass.DigitalGold
                     || a.AssetClass == AssetClass.DigitalSilver)
            .Select(a => new { a.Id, a.HouseholdId })
            .ToListAsync(ct);
        var changed = 0;
        // Each account is saved inside its own rebuild, so a failure part-way leaves earlier
        // accounts already saved.
        foreach (var a in accounts)
            changed += await RebuildAsync(db, a.HouseholdId, a.Id, ct);
        return changed > 0;
    }

    /// <summary>The book value of the buys still open after <paramref name="trades"/>.</summary>
    /// <remarks>Summed per security over <see cref="FifoLotEngine.Replay"/>.</remarks>
    public static decimal OpenCost(IEnumerable<SecurityTransaction> trades)
    {
        var total = 0m;
        // Lots are replayed separately for each security so sells only consume buys of the same
        // security; the open costs are then added together.
        foreach (var g in trades.GroupBy(t => t.SecurityId))
            total += FifoLotEngine.Replay(LotEngineKeys.ToLegs(g)).OpenCostBasis;
        return total;
    }

    /// <summary>
    /// Adds or updates an account's snapshot on a date; returns false when an existing one is
    /// already within 0.005 of <paramref name="value"/>.
    /// </summary>
    internal static async Task<bool> WriteAsync(ITeldaRexDbContext db,
        Guid householdId, Guid accountId, DateOnly asOf, decimal value, CancellationToken ct)
    {
        // The change-tracker's local set is checked first because a snapshot added earlier in the
        // same rebuild is not in the database until the save, and querying only the database would
        // add a second row for the same account and date.
        var row = db.ValuationSnapshots.Local.FirstOrDefault(v =>
                      v.AccountId == accountId && v.AsOfDate == asOf)
                  ?? await db.ValuationSnapshots.FirstOrDefaultAsync(
                      v => v.AccountId == accountId && v.AsOfDate == asOf, ct);
        if (row is not null)
        {
            // A difference under half a cent counts as unchanged, so re-running a rebuild with the
            // same trades writes nothing and returns zero.
            if (Math.Abs(row.Value - value) < 0.005m) return false;
            row.Value = value;
            return true;
        }
        db.ValuationSnapshots.Add(new ValuationSnapshot
        {
            HouseholdId = householdId, AccountId = accountId, AsOfDate = asOf,
            Value = value, Currency = "INR", Source = ValuationSource.Manual,
        });
        return true;
    }
}
