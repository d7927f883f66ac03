/*
 * Builds a household's portfolio summary in INR from its security transactions, leaving out
 * digital gold and silver accounts. Quotes and latest FX rates are fetched once up front.
 * Transactions are then grouped per account and security, and each group is replayed through the
 * FIFO lot engine. Each group adds signed cash flows, dividend buckets, FX-converted realised
 * gains and open-position totals to running accumulators. The accumulated flows then feed the XIRR
 * calculator, and the gains and dividends feed the tax-year buckets.
 */
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Pricing;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;


namespace TeldaRex.Application.Analytics;

public sealed class PortfolioAnalyticsService(ITeldaRexDbContext db, IPriceClient prices)
{

    public async Task<PortfolioSummary> GetSummaryAsync(Guid householdId, CancellationToken ct = default)
    {
        var rows = await db.SecurityTransactions
            .Where(t => t.HouseholdId == householdId)
            .Join(db.Securities, t => t.SecurityId, s => s.Id, (t, s) => new { t, s })
            .Join(db.Accounts, x => x.t.AccountId, a => a.Id, (x, a) => new { x.t, x.s, a })
            // Digital gold and silver accounts are gram balances, valued on the metal path.
            .Where(x => x.a.AssetClass != AssetClass.DigitalGold && x.a.AssetClass != AssetClass.DigitalSilver)
            .ToListAsync(ct);

        // With no transactions there is nothing to price, so it returns zero totals, no XIRR and
        // no tax years.
        if (rows.Count == 0)
            return new(0, 0, 0, 0, null, []);



        int fyNow = TaxBucketCalculator.FinancialYearOf(DateOnly.FromDateTime(DateTime.Today));

        var cashFlows = new List<CashFlow>();
        var taxableGains = new List<TaxableGain>();
        var buckets = new List<(DateOnly Date, decimal Value)>();

        decimal totalInvested = 0, currentValue = 0, unrealised = 0, realisedThisFy = 0;

        var symbols = rows.Select(x => x.s.Symbol).Distinct().ToArray();
        var quotes = await prices.GetEquitiesAsync(symbols, ct);
        var quoteMap = quotes.ToDictionary(q => q.Symbol, q => q.Price, StringComparer.OrdinalIgnoreCase);

        var latestFx = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Currencies come from both the security and each transaction, so a trade settled in a
        // different currency also gets a rate. A blank currency is treated as INR and skipped.
        var foreignCurrencies = rows.Select(x => x.s.Currency)
            .Concat(rows.Select(x => x.t.Currency))
            .Where(c => !string.IsNullOrWhiteSpace(c) && !IsInr(c))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var ccy in foreignCurrencies)
        {
            var rate = await prices.GetFxRateAsync(ccy, "INR", null, ct);
            // Rates that are missing or not positive are left out, so the lookup below returns 0
            // for them.
            if (rate is decimal r && r > 0)
                latestFx[ccy] = r;
        }

        decimal LatestFxFor(string ccy) => IsInr(ccy) ? 1m : latestFx.GetValueOrDefault(ccy, 0m);

        // Lots are kept per account, so the same security held in two accounts is replayed as two
        // independent FIFO histories.
        foreach (var group in rows.GroupBy(x => (x.t.AccountId, x.t.SecurityId)))
        {
            var security = group.First().s;
            var txns = group.Select(x => x.t).OrderBy(t => t.TradeDate).ThenBy(t => t.Id).ToList();
            var legs = LotEngineKeys.ToLegs(txns).ToList();
            var latest = LatestFxFor(security.Currency);

            // Uses the transaction's recorded FX rate if it is positive, else 1 for INR. Otherwise
            // it uses the latest rate, and falls back to 1 when none was fetched.
            decimal RateAt(int i)
            {
                if (txns[i].FxRateToInr is decimal recorded && recorded > 0)
                    return recorded;
                if (IsInr(txns[i].Currency))
                    return 1m;
                return latest > 0 ? latest : 1m;
            }

            bool IsBuyLike(int i) => txns[i].Type is TradeType.Buy or TradeType.VestRsu or TradeType.EsppPurchase or TradeType.TransferIn;

            var buyRates = Enumerable.Range(0, txns.Count).Where(IsBuyLike).Select(RateAt).ToList();
            // This is a plain mean of the buy-like rates, not weighted by quantity. For example,
            // buys at 80 and 84 give 82 whatever their sizes.
            decimal avgBuyFx = buyRates.Count > 0 ? buyRates.Average() : latest > 0 ? latest : 1m;
            decimal currentFx = IsInr(security.Currency) ? 1m : latest > 0 ? latest : avgBuyFx;

            var replay = FifoLotEngine.Replay(legs);

            for (int i = 0; i < legs.Count; i++)
            {
                var leg = legs[i];
                var fx = RateAt(i);
                switch (leg.Type)
                {
                    case TradeType.Buy:
                    case TradeType.VestRsu:
                    case TradeType.EsppPurchase:
                    case TradeType.TransferIn:
                        // Outflows are negative and inflows positive, which is the sign convention
                        // the XIRR calculation relies on here.
                        cashFlows.Add(new CashFlow(leg.Date, -(leg.Quantity * leg.Price + leg.Fees) * fx));
                        break;
                    case TradeType.Sell:
                        cashFlows.Add(new CashFlow(leg.Date, (leg.Quantity * leg.Price - leg.Fees - leg.Taxes) * fx));
                        break;
                    case TradeType.Dividend:
                        // For dividend legs the Quantity field is taken as the cash amount, and it
                        // is counted both as a tax bucket entry and as an inflow.
                        buckets.Add((leg.Date, leg.Quantity * fx));
                        cashFlows.Add(new CashFlow(leg.Date, leg.Quantity * fx));
                        break;
                }
            }

            foreach (var gain in replay.RealizedGains)
            {
                // Gains are converted at the group's average buy rate rather than the rate on the
                // sell date.
                taxableGains.Add(new TaxableGain(
                    gain.AcquiredDate,
                    gain.SellDate,
                    gain.Gain * avgBuyFx,
                    security.Kind,
                    security.Kind is SecurityKind.Equity or SecurityKind.MutualFund));
                if (TaxBucketCalculator.FinancialYearOf(gain.SellDate) == fyNow)
                    realisedThisFy += gain.Gain * avgBuyFx;
            }

            // Without a positive quote, the price falls back to average open cost per unit. For
            // example, a cost of 1000 over 10 units gives 100, so unrealised gain then comes only
            // from the FX difference.
            decimal price = quoteMap.TryGetValue(security.Symbol, out var quoted) && quoted > 0
                ? quoted
                : replay.OpenQuantity > 0 ? replay.OpenCostBasis / replay.OpenQuantity : 0m;
            decimal invested = replay.OpenCostBasis * avgBuyFx;
            decimal value = replay.OpenQuantity * price * currentFx;
            totalInvested += invested;
            currentValue += value;
            unrealised += value - invested;
        }

        // The current value is added as a terminal inflow dated today, as if everything were sold
        // now, so XIRR reflects unrealised value.
        if (currentValue > 0)
            cashFlows.Add(new CashFlow(DateOnly.FromDateTime(DateTime.Today), currentValue));

        var xirr = XirrCalculator.Compute(cashFlows);
        var taxYears = TaxBucketCalculator.Compute(taxableGains, buckets, 0.30m);
        return new PortfolioSummary(totalInvested, currentValue, unrealised, realisedThisFy, xirr, taxYears);
    }

    /// <summary>
    /// A blank or whitespace currency counts as INR.
    /// </summary>
    private static bool IsInr(string ccy)
        => string.IsNullOrWhiteSpace(ccy) || string.Equals(ccy, "INR", StringComparison.OrdinalIgnoreCase);
}
