/*
 * Serves a household's digital gold and silver accounts: live per-gram rates, current holdings,
 * trade history, and recording, editing and deleting buy and sell entries. Holdings are rebuilt by
 * replaying each account's trades through FifoLotEngine, one replay per fineness, and valued at
 * that fineness's rate. Every write first checks that no sale ends up selling more grams than were
 * held on its date, via EnsureNeverShortAsync, then saves and rebuilds the account's snapshots
 * through MetalSnapshots. RefreshValuationsAsync reuses GetHoldingsAsync to write today's market
 * value for each account.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Pricing;
using TeldaRex.Contracts;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.Metals;

/// <summary>
/// Digital gold and silver. One page in the money app, because from a household's point of view
/// these are accounts that hold a quantity and a price — the details (a scheme code, a per-gram
/// spot rate) are brokerage concepts.
/// </summary>
public sealed class MetalService : IMetalService
{
    /// <summary>
    /// Shared by every query and write; writes save through it before MetalSnapshots rebuilds from
    /// the same context.
    /// </summary>
    private readonly ITeldaRexDbContext _db;
    /// <summary>
    /// Rate source used only by GetRatesAsync, which wraps each call in Safe.
    /// </summary>
    private readonly IMetalRateClient _rates;

    /// <summary>
    /// Both dependencies are injected; the service keeps no other state between calls.
    /// </summary>
    public MetalService(ITeldaRexDbContext db, IMetalRateClient rates)
    {
        _db = db;
        _rates = rates;
    }

    // ---------- the rates ----------

    public async Task<MetalRates> GetRatesAsync(CancellationToken ct = default)
    {
        // Each metal is allowed to fail alone: a broken silver feed must not blank gold too.
        var gold = await Safe(() => _rates.GetGoldRatesAsync(ct));
        // Because the two fetches are awaited one after the other, silver is requested only after
        // gold has finished or failed.
        var silver = await Safe(() => _rates.GetSilverRatesAsync(ct));

        // A missing feed becomes a zero rate with no date and is marked stale; gold is quoted at
        // its 24K rate here, while the full per-karat quote rides along in GoldByKarat.
        var g = new MetalRate(Metal.Gold, gold?.Latest?.Rate24K ?? 0m, gold?.Latest?.Date, gold?.IsStale ?? true);
        var s = new MetalRate(Metal.Silver, silver?.Latest?.RatePerGram ?? 0m, silver?.Latest?.Date, silver?.IsStale ?? true);

        return new MetalRates(g, s) { GoldByKarat = gold?.Latest };
    }

    // ---------- holdings ----------

    public async Task<IReadOnlyList<MetalHoldingView>> GetHoldingsAsync(Guid householdId, CancellationToken ct = default)
    {
        // A null account id asks for rows from every account in the household.
        var rows = await MetalSnapshots.RowsAsync(_db, householdId, null, ct);
        if (rows.Count == 0) return [];

        // Rates are fetched only when there is something to value.
        var rates = await GetRatesAsync(ct);
        var result = new List<MetalHoldingView>();

        foreach (var byAccount in rows.GroupBy(x => x.Account.Id))
        {
            var account = byAccount.First().Account;
            var metal   = MetalOf(account.AssetClass);

            // One holding per fineness. A karat is a different security, so it is a different
            // profit and loss — mixing twenty-four and twenty-two would blur both.
            var pieces   = new List<MetalPurityHolding>();
            // Accumulates realised gains across every fineness in the account, including
            // finenesses that are fully sold and contribute no piece.
            decimal realised = 0;

            foreach (var byPurity in byAccount.GroupBy(x => MetalSnapshots.PurityOf(x.Symbol, metal)))
            {
                var replay = FifoLotEngine.Replay(byPurity.Select(x => x.Trade).ToLegs());
                // Gains are summed before the open-quantity check, so a fully closed fineness
                // still adds to the account's realised figure.
                realised += replay.RealizedGains.Sum(r => r.Gain);

                if (replay.OpenQuantity <= 0m) continue;

                var rate     = rates.For(byPurity.Key);
                var cost     = replay.OpenCostBasis;
                // Without a known rate the holding is valued at its cost, so it shows no
                // unrealised gain rather than a zero value.
                var value    = rate.IsKnown ? replay.OpenQuantity * rate.PerGram : cost;

                pieces.Add(new MetalPurityHolding(byPurity.Key, replay.OpenQuantity, cost, value, rate));
            }

            // An account whose every fineness is sold out is left out entirely, and its realised
            // gains are not reported.
            if (pieces.Count == 0) continue;

            // Pieces follow the order of MetalPurities.All; a purity missing from that list gets
            // index -1 and sorts first.
            pieces.Sort((a, b) =>
                MetalPurities.All.ToList().IndexOf(a.Purity).CompareTo(
                MetalPurities.All.ToList().IndexOf(b.Purity)));

            // With one fineness the headline rate is that fineness's own rate; with several it
            // falls back to the metal's general rate.
            var headline = pieces.Count == 1 ? pieces[0].Rate : rates.For(metal);

            result.Add(new MetalHoldingView(
                AccountId:     account.Id,
                AccountName:   account.Name,
                Metal:         metal,
                Grams:         pieces.Sum(p => p.Grams),
                InvestedInr:   pieces.Sum(p => p.InvestedInr),
                MarketValueInr:pieces.Sum(p => p.MarketValueInr),
                Rate:          headline,
                RealizedInr:   realised) { Purities = pieces });
        }

        // Largest holding by market value comes first.
        return result.OrderByDescending(h => h.MarketValueInr).ToList();
    }

    // ---------- trades ----------

    public async Task<IReadOnlyList<MetalTradeView>> GetTradesAsync(
        Guid householdId, Guid? accountId = null, int take = 500, CancellationToken ct = default)
    {
        // Rows are loaded in full and sorted in memory, so take only trims the result.
        var rows = await MetalSnapshots.RowsAsync(_db, householdId, accountId, ct);

        // Trade id breaks ties between trades on the same date, making the order stable.
        return rows.OrderByDescending(x => x.Trade.TradeDate).ThenByDescending(x => x.Trade.Id)
            .Take(take)
            .Select(x => new MetalTradeView(
                x.Trade.Id, x.Trade.TradeDate,
                x.Account.Id, x.Account.Name, MetalOf(x.Account.AssetClass),
                x.Trade.Type, x.Trade.Quantity, x.Trade.Quantity * x.Trade.Price, x.Trade.Price, x.Trade.Notes) { Purity = MetalSnapshots.PurityOf(x.Symbol, MetalOf(x.Account.AssetClass)) }).ToList();
    }

    /// <summary>
    /// Price is stored per gram: 6,500 INR for 1.3 g is saved as 5,000 per gram, and views rebuild
    /// the amount as quantity times price.
    /// </summary>
    public async Task<Guid> RecordAsync(
        Guid householdId, Guid accountId, DateOnly date, TradeType type,
        decimal amountInr, decimal grams, string? note = null, CancellationToken ct = default, string? purity = null)
    {
        // Validation runs before any database access, so bad input never touches the store.
        if (type is not (TradeType.Buy or TradeType.Sell))
            throw new ArgumentException("A metal entry is either a buy or a sell.", nameof(type));
        if (amountInr <= 0) throw new ArgumentOutOfRangeException(nameof(amountInr), "Enter the amount of money that moved.");
        if (grams     <= 0) throw new ArgumentOutOfRangeException(nameof(grams),     "Enter the weight in grams.");

        // Filtering by household as well as id stops an account id from another household being
        // used.
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId && a.HouseholdId == householdId, ct)
                      ?? throw new InvalidOperationException("That account doesn't belong to this household.");
        if (!IsMetalClass(account.AssetClass))
            throw new InvalidOperationException(account.Name + " isn't a digital gold or silver account.");

        // Which security the trade settles in. A sell has to come out of a lot of the same
        // fineness — one gram of 24K does not cover one gram of 22K.
        var metal    = MetalOf(account.AssetClass);
        // A null purity lets MetalPurities.Resolve choose the fineness for the metal.
        var fineness = MetalPurities.Resolve(metal, purity);

        if (type == TradeType.Sell)
        {
            var rows = (await MetalSnapshots.RowsAsync(_db, householdId, accountId, ct))
                .Where(x => MetalSnapshots.PurityOf(x.Symbol, metal) == fineness);
            // A quick check against the grams held now, in this fineness, gives a clear message
            // before the date-by-date check below.
            var held = FifoLotEngine.Replay(rows.Select(x => x.Trade).ToLegs()).OpenQuantity;
            if (grams > held)
            {
                // The fineness code is named only when the metal has more than one fineness.
                var which = MetalPurities.For(metal).Count > 1 ? " of " + fineness.Code : "";
                throw new InvalidOperationException(
                    $"You hold {held:0.####} g{which} in {account.Name} — that's less than the {grams:0.####} g being sold.");
            }
        }

        // Runs before the trade is built because the trade needs the security's id, which may be
        // created and saved here.
        var security = await ResolveSecurityAsync(fineness, ct);

        var trade = new SecurityTransaction
        {
            HouseholdId = householdId,
            AccountId   = accountId,
            SecurityId  = security.Id,
            TradeDate   = date,
            Type        = type,
            Quantity    = grams,
            Price       = amountInr / grams,
            Currency    = "INR",
            FxRateToInr = 1m,
            Notes       = note
        };

        // The current-total check above cannot catch a sale backdated before the buys that cover
        // it; this replay by date does.
        if (type == TradeType.Sell)
            await EnsureNeverShortAsync(householdId, account, ct, with: trade);

        _db.SecurityTransactions.Add(trade);
        await _db.SaveChangesAsync(ct);

        // Snapshots are rebuilt through today after the save, so the new trade is already part
        // of the replay.
        await MetalSnapshots.RebuildAsync(_db, householdId, accountId, ct, through: Today);
        return trade.Id;
    }

    /// <summary>
    /// Household is part of the lookup, so another household's trade id yields null.
    /// </summary>
    public async Task<MetalTradeView?> GetTradeAsync(Guid householdId, Guid tradeId, CancellationToken ct = default)
    {
        var trade = await _db.SecurityTransactions
            .FirstOrDefaultAsync(t => t.Id == tradeId && t.HouseholdId == householdId, ct);
        if (trade is null) return null;

        // The trade's account is found first so the view can be built by the same mapping as the
        // trade list, purity included.
        var rows = await GetTradesAsync(householdId, trade.AccountId, take: int.MaxValue, ct: ct);
        return rows.FirstOrDefault(t => t.Id == tradeId);
    }

    public async Task UpdateAsync(
        Guid householdId, Guid tradeId, DateOnly date, TradeType type,
        decimal amountInr, decimal grams, string? note, string? purity, CancellationToken ct = default)
    {
        if (type is not (TradeType.Buy or TradeType.Sell))
            throw new ArgumentException("A metal entry is either a buy or a sell.", nameof(type));
        if (amountInr <= 0) throw new ArgumentOutOfRangeException(nameof(amountInr), "Enter the amount of money that moved.");
        if (grams     <= 0) throw new ArgumentOutOfRangeException(nameof(grams),     "Enter the weight in grams.");

        // Throws if the trade is gone or its account is not a metal account.
        var (trade, account) = await TradeAsync(householdId, tradeId, ct);
        var metal    = MetalOf(account.AssetClass);
        // The purity may change on edit, which moves the trade into another fineness's lot.
        var security = await ResolveSecurityAsync(MetalPurities.Resolve(metal, purity), ct);

        // Kept so the snapshot rebuild also covers the date the trade is moving away from.
        var wasOn = trade.TradeDate;

        // The candidate replaces the stored trade in the replay, checking the edit as if it were
        // already saved.
        await EnsureNeverShortAsync(householdId, account, ct, without: tradeId,
            with: new SecurityTransaction
            {
                Id = trade.Id, AccountId = trade.AccountId, SecurityId = security.Id,
                TradeDate = date, Type = type, Quantity = grams
            });

        trade.TradeDate = date;
        trade.Type      = type;
        trade.Quantity  = grams;
        trade.Price     = amountInr / grams;
        trade.SecurityId = security.Id;
        // A blank note is stored as null, and any other note is trimmed.
        trade.Notes     = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        await _db.SaveChangesAsync(ct);
        // The rebuild runs through the later of the old date and today, so a snapshot on the old
        // date is re-marked too.
        await MetalSnapshots.RebuildAsync(_db, householdId, account.Id, ct, through: Max(wasOn, Today));
    }

    public async Task DeleteAsync(Guid householdId, Guid tradeId, CancellationToken ct = default)
    {
        var (trade, account) = await TradeAsync(householdId, tradeId, ct);

        // Removing a buy can leave a later sale uncovered, so the replay runs without this trade
        // first.
        await EnsureNeverShortAsync(householdId, account, ct, without: tradeId);

        _db.SecurityTransactions.Remove(trade);
        await _db.SaveChangesAsync(ct);
        // The trade's date is read after removal from the tracked entity, which still holds its
        // values.
        await MetalSnapshots.RebuildAsync(_db, householdId, account.Id, ct, through: Max(trade.TradeDate, Today));
    }

    /// <summary>
    /// Uses the server's local date.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;

    private async Task<(SecurityTransaction Trade, Account Account)> TradeAsync(
        Guid householdId, Guid tradeId, CancellationToken ct)
    {
        var trade = await _db.SecurityTransactions
            .FirstOrDefaultAsync(t => t.Id == tradeId && t.HouseholdId == householdId, ct)
            ?? throw new InvalidOperationException("That trade is no longer there.");

        // FirstAsync throws if the account row is missing.
        var account = await _db.Accounts.FirstAsync(a => a.Id == trade.AccountId, ct);
        if (!IsMetalClass(account.AssetClass))
            throw new InvalidOperationException(account.Name + " isn't a digital gold or silver account.");

        return (trade, account);
    }

    /// <summary>
    /// Replays the account's trades in date order, per fineness, and refuses a change that would
    /// leave any sale selling more than was held on its date.
    /// </summary>
    private async Task EnsureNeverShortAsync(
        Guid householdId, Account account, CancellationToken ct,
        Guid? without = null, SecurityTransaction? with = null)
    {
        // The account's metal decides which finenesses the securities map onto.
        var metal = MetalOf(account.AssetClass);

        var trades = await _db.SecurityTransactions
            .Where(t => t.AccountId == account.Id && t.HouseholdId == householdId)
            .ToListAsync(ct);

        // Without drops the trade being edited or deleted; with adds its replacement or the new
        // trade.
        var merged = trades.Where(t => without is null || t.Id != without.Value)
                           .Concat(with is null ? [] : [with]);

        // Per fineness — grams of 24K cannot settle a sale of 22K. A karat is a
        // different security, so it is tracked separately.
        var symbols = await _db.Securities
            .Where(s => s.Kind == SecurityKind.Gold || s.Kind == SecurityKind.Silver)
            .ToDictionaryAsync(s => s.Id, s => s.Symbol, ct);

        // A security id not among the gold and silver securities passes a null symbol to PurityOf.
        foreach (var byPurity in merged.GroupBy(t => MetalSnapshots.PurityOf(symbols.GetValueOrDefault(t.SecurityId), metal)))
        {
            decimal held = 0;
            // On the same date buys sort before sells, since false orders ahead of true: buy 10 g
            // and sell 4 g on one day gives 10 then 6, never -4.
            foreach (var t in byPurity.OrderBy(t => t.TradeDate).ThenBy(t => t.Type == TradeType.Sell).ThenBy(t => t.Id))
            {
                held += t.Type == TradeType.Sell ? -t.Quantity : t.Quantity;
                // Allows a shortfall of up to 0.00005 g so that decimal rounding does not block a
                // sale of the full holding.
                if (held < -0.00005m)
                {
                    var which = MetalPurities.For(metal).Count > 1 ? " of " + byPurity.Key.Code : "";
                    throw new InvalidOperationException(
                        $"That would leave the sale on {t.TradeDate:d MMM yyyy} selling more{which} than {account.Name} held then.");
                }
            }
        }
    }

    /// <summary>The fineness of the last trade recorded against this account, so the form can default to it.</summary>
    public async Task<MetalPurity?> LastPurityAsync(Guid householdId, Guid accountId, CancellationToken ct = default)
    {
        // Returns null for an unknown account, another household's account, or a non-metal
        // account.
        var account = await _db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId && a.HouseholdId == householdId, ct);
        if (account is null || !IsMetalClass(account.AssetClass)) return null;

        var last = (await MetalSnapshots.RowsAsync(_db, householdId, accountId, ct))
            .OrderByDescending(x => x.Trade.TradeDate).ThenByDescending(x => x.Trade.Id)
            .FirstOrDefault();

        // RowsAsync returns tuples, so an empty result gives a default tuple. A null Trade here
        // means there are no trades.
        return last.Trade is null ? null : MetalSnapshots.PurityOf(last.Symbol, MetalOf(account.AssetClass));
    }

    public async Task<bool> RefreshValuationsAsync(Guid householdId, CancellationToken ct = default)
    {
        // Same local date as Today.
        var today    = DateOnly.FromDateTime(DateTime.Today);
        var holdings = await GetHoldingsAsync(householdId, ct);

        var moved = false;
        foreach (var h in holdings)
            // A snapshot is written only when every fineness in the account has a known rate.
            if (h.Purities.All(p => p.Rate.IsKnown))
                moved |= await MetalSnapshots.WriteAsync(_db, householdId, h.AccountId, today, h.MarketValueInr, ct);

        if (moved) await _db.SaveChangesAsync(ct);
        return moved;
    }

    // ---------- helpers ----------

    private async Task<Security> ResolveSecurityAsync(MetalPurity purity, CancellationToken ct)
    {
        // Securities are shared across households and matched by symbol alone.
        var security = await _db.Securities.FirstOrDefaultAsync(s => s.Symbol == purity.Symbol, ct);
        if (security is not null) return security;

        security = new Security
        {
            Symbol   = purity.Symbol,
            Name     = purity.SecurityName,
            Kind     = purity.Metal == Metal.Gold ? SecurityKind.Gold : SecurityKind.Silver,
            Currency = "INR"
        };
        // Saved immediately so the new security has an id before a trade refers to it.
        _db.Securities.Add(security);
        await _db.SaveChangesAsync(ct);
        return security;
    }

    /// <summary>
    /// Gatekeeper for every write and for LastPurityAsync.
    /// </summary>
    public static bool IsMetalClass(AssetClass c) =>
        c is AssetClass.DigitalGold or AssetClass.DigitalSilver;

    /// <summary>
    /// Any class other than DigitalSilver maps to gold, so callers check IsMetalClass first.
    /// </summary>
    internal static Metal MetalOf(AssetClass c) =>
        c == AssetClass.DigitalSilver ? Metal.Silver : Metal.Gold;

    /// <summary>
    /// Any exception from the fetch, whatever its kind, is turned into a null result.
    /// </summary>
    private static async Task<T?> Safe<T>(Func<Task<T?>> fetch) where T : class
    {
        try { return await fetch(); }
        catch { return null; }
    }
}
