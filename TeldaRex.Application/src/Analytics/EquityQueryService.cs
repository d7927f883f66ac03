using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Pricing;
using TeldaRex.Contracts;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.Analytics;

public sealed class EquityQueryService(ITeldaRexDbContext db, IPriceClient prices)
{
    private readonly ITeldaRexDbContext db = db;
    private readonly IPriceClient prices = prices;

    public async Task<IReadOnlyList<EquityTradeView>> GetTradesAsync(Guid householdId, Guid? accountId = null,
        int take = 1000, CancellationToken ct = default)
    {
        var query = db.SecurityTransactions
            .Where(t => t.HouseholdId == householdId);

        if (accountId.HasValue)
        {
            // Copied to a local so the query captures a plain Guid rather than the nullable.
            Guid id = accountId.GetValueOrDefault();
            query = query.Where(t => t.AccountId == id);
        }

        var rows = await query
            .Join(db.Securities, t => t.SecurityId, s => s.Id, (t, s) => new { t, s })
            .Join(db.Accounts, x => x.t.AccountId, a => a.Id, (x, a) => new { x.t, x.s, a })
            .Where(x => x.a.AssetClass != AssetClass.DigitalGold && x.a.AssetClass != AssetClass.DigitalSilver)
            .OrderByDescending(x => x.t.TradeDate)
            .ThenByDescending(x => x.t.Id)
            .Take(take)
            .ToListAsync(ct);

        return rows
            .Select(x => new EquityTradeView(
                x.t.TradeDate, x.a.Name, x.a.Type, x.s.Name, x.s.Symbol,
                x.t.Type, x.t.Quantity, x.t.Price, x.t.Currency,
                x.t.FxRateToInr is { } fx ? x.t.Quantity * x.t.Price * fx : null))
            .ToList();
    }

    /// <summary>
    /// Convert an amount into INR. INR is identity; a foreign currency uses the FX quote
    /// and is null when no rate is available.
    /// </summary>
    public async Task<decimal?> ToInrAsync(decimal amount, string currency, CancellationToken ct = default)
    {
        // A blank currency is treated as INR.
        if (string.IsNullOrWhiteSpace(currency) || currency.Equals("INR", StringComparison.OrdinalIgnoreCase))
            return amount;

        decimal? rate = await prices.GetFxRateAsync(currency, "INR", ct: ct);
        return rate is { } r ? amount * r : null;
    }

    /// <summary>
    /// Open positions per account/security, in INR. Cost basis is the FIFO <em>open-lot</em> cost
    /// (what is unrealized, not lifetime money-in) and the market value is priced
    /// off the equity quote. Quotes are in the security's own currency, so a
    /// foreign position is converted with the FX rate (identity for INR).
    /// </summary>
    public async Task<IReadOnlyList<HoldingView>> GetHoldingsAsync(Guid householdId, CancellationToken ct = default)
    {
        // One pull of the equity book, then FIFO per (account, security) replayed once and both INR totals derived
        // from that single replay.
        var rows = await db.SecurityTransactions
            .Where(t => t.HouseholdId == householdId)
            .Join(db.Securities, t => t.SecurityId, s => s.Id, (t, s) => new { t, s })
            .Join(db.Accounts, x => x.t.AccountId, a => a.Id, (x, a) => new { x.t, x.s, a })
            // Digital gold and silver accounts are gram balances, valued on the metal path.
            .Where(x => x.a.AssetClass != AssetClass.DigitalGold && x.a.AssetClass != AssetClass.DigitalSilver)
            .ToListAsync(ct);

        if (rows.Count == 0)
            return [];

        IReadOnlyList<EquityQuoteDto> quotes = await prices.GetEquitiesAsync(
            [.. rows.Select(x => x.s.Symbol).Distinct()], ct);
        // ToDictionary throws if the quote list repeats a symbol under any casing.
        Dictionary<string, EquityQuoteDto> bySymbol = quotes.ToDictionary(q => q.Symbol, q => q, StringComparer.OrdinalIgnoreCase);

        // FX per currency the positions touch (from every leg, so a foreign leg-only
        // security still resolves): INR is identity, absent means no quote.
        var latestFx = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) { ["INR"] = 1m };
        // Currencies come from both securities and legs, one FX lookup per distinct code; a failed
        // lookup leaves the code out of the map.
        foreach (string ccy in rows.Select(x => x.s.Currency)
                .Concat(rows.Select(x => x.t.Currency))
                .Where(c => !string.IsNullOrWhiteSpace(c) && !Inr(c))
                .Distinct())
        {
            if (await prices.GetFxRateAsync(ccy, "INR", ct: ct) is { } rate)
                latestFx[ccy.ToUpperInvariant()] = rate;
        }

        // An unknown currency yields 0 so callers can tell "no rate" from a real rate and choose
        // their own fallback.
        decimal LatestFxOf(string? ccy)
            => Inr(ccy ?? string.Empty) ? 1m : latestFx.GetValueOrDefault(ccy!.ToUpperInvariant(), 0m);

        var list = new List<HoldingView>();
        // Grouping by account and security keeps FIFO lots from one account from matching sales in
        // another.
        foreach (var grp in rows.GroupBy(x => (x.t.AccountId, x.t.SecurityId)))
        {
            Security security = grp.First().s;
            Account account = grp.First().a;
            LotReplayResult replay = FifoLotEngine.Replay(LotEngineKeys.ToLegs(grp.Select(x => x.t)).ToList());

            // Flat or oversold positions are dropped; realized gains on them are not reported
            // here.
            if (replay.OpenQuantity <= 0)
                continue;

            // Foreign lots are replayed in their own currency; value them at the average of the lots'
            // stored rates when they have one, else at the latest quote (or 1 when there is none).
            decimal averageLotFx = grp.Where(x => (x.t.Type == TradeType.Buy || x.t.Type == TradeType.VestRsu
                                                   || x.t.Type == TradeType.EsppPurchase || x.t.Type == TradeType.TransferIn)
                                                  && x.t.FxRateToInr is > 0)
                .Select(x => x.t.FxRateToInr!.Value)
                .DefaultIfEmpty(0m)
                .Average();
            // When no buy-side leg carries a stored rate, cost falls back to today's quote for the
            // security's currency; a missing quote gives 0, so the next line forces 1 and a
            // foreign cost is then taken as if already in INR.
            decimal lotFx = averageLotFx > 0 ? averageLotFx : LatestFxOf(security.Currency);
            if (lotFx <= 0) lotFx = 1m;
            decimal costInr = replay.OpenCostBasis * lotFx;

            // Mark the open quantity to market when the security has a live quote; a
            // foreign security converts via its FX rate (else it marks at cost).
            decimal marketNative;
            decimal marketValueInr;
            if (bySymbol.TryGetValue(security.Symbol, out EquityQuoteDto? q) && q.Price > 0)
            {
                // The quote's own currency wins over the security's when the quote carries one.
                decimal secFx = LatestFxOf(q.Currency ?? security.Currency);
                marketNative = replay.OpenQuantity * q.Price;
                // A missing FX quote marks at a rate of 1, so a foreign market value then reads as
                // native units counted as rupees.
                marketValueInr = marketNative * (secFx > 0 ? secFx : 1m);
            }
            else
            {
                // With no usable quote the position marks at cost, so its unrealized gain shows as
                // zero rather than as a loss.
                marketNative = replay.OpenCostBasis;
                marketValueInr = costInr;
            }

            // Realized gain converts by the same lot rate as the cost basis; the native sum is kept beside it.
            decimal realizedNative = replay.RealizedGains.Sum(r => r.Gain);
            // Realized gains use the same lot rate as the cost, not the rate at the time of each
            // sale, so the INR gain and INR cost stay on one basis.
            decimal realizedGainInr = realizedNative * lotFx;
            list.Add(new HoldingView(
                security.Symbol, security.Name, account.Id, account.Name, account.Type, security.Currency,
                replay.OpenQuantity, costInr, marketValueInr,
                security.Kind, security.Sector,
                marketNative, replay.OpenCostBasis,
                realizedGainInr, realizedNative));
        }

        // Sorting by INR market value mixes marked and at-cost positions on one scale.
        return list.OrderByDescending(h => h.MarketValueInr).ToList();
    }

    /// <summary>
    /// Open FIFO lots for one account/symbol, oldest first, with the current price when a
    /// quote is available; empty if flat.
    /// </summary>
    public async Task<IReadOnlyList<OpenLotView>> GetOpenLotsAsync(Guid householdId, Guid accountId, string symbol,
        DateOnly? asOf = null, CancellationToken ct = default)
    {
        var rows = await db.SecurityTransactions
            .Where(t => t.HouseholdId == householdId && t.AccountId == accountId)
            .Join(db.Securities, t => t.SecurityId, s => s.Id, (t, s) => new { t, s })
            .Where(x => x.s.Symbol == symbol)
            .ToListAsync(ct);

        if (rows.Count == 0)
            return [];

        Security security = rows[0].s;
        LotReplayResult replay = FifoLotEngine.Replay(LotEngineKeys.ToLegs(rows.Select(x => x.t)));
        if (replay.OpenLots.Count == 0)
            return [];

        decimal? price = null;
        // A quote failure must not block the lot list, so any exception leaves the price null.
        try
        {
            IReadOnlyList<EquityQuoteDto> quotes = await prices.GetEquitiesAsync([security.Symbol], ct);
            price = quotes.FirstOrDefault(q => string.Equals(q.Symbol, security.Symbol, StringComparison.OrdinalIgnoreCase) && q.Price > 0)?.Price;
        }
        catch
        {
            // No quote available; the lots are returned without a price.
        }

        // asOf lets callers judge long-term status at a fixed date; otherwise the server's local
        // date is used.
        DateOnly today = asOf ?? DateOnly.FromDateTime(DateTime.Today);
        int ltcgMonths = LongTermMonths(security.Kind, security.Currency);
        return replay.OpenLots
            .OrderBy(l => l.AcquiredDate)
            .Select(l => new OpenLotView(
                l.Id, l.AcquiredDate, l.Quantity, l.UnitCost, security.Currency,
                price,
                today > l.AcquiredDate.AddMonths(ltcgMonths),
                l.Term))
            .ToList();
    }

    /// <summary>12 months for INR stocks, ETFs and mutual funds; 24 months for everything else.</summary>
    public static int LongTermMonths(SecurityKind kind, string currency)
        => kind is SecurityKind.Equity or SecurityKind.Etf or SecurityKind.MutualFund
           && Inr(currency)
            ? 12
            : 24;

    private static bool Inr(string c) => string.Equals(c, "INR", StringComparison.OrdinalIgnoreCase);
}
