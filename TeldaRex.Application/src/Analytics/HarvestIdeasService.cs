using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Pricing;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.Analytics;

/// <summary>
/// Tax-loss-harvest ideas for one household. For every (account × security) leg it FIFO-replays the
/// legs to find the OPEN lots, prices them, keeps the ones trading below their cost, then ranks and
/// sizes the whole set against the financial year's realized capital gains with
/// <see cref="HarvestPlanner"/>.
///
/// Realized gains come from <see cref="FifoLotEngine"/>; the LTCG/STCG dial is the SAME
/// <see cref="CapitalGainsRuleSet.EquityLtcgMonths"/> threshold the bucket uses (listed shares / equity
/// funds), so "how much profit have I realized" and "which losses can absorb it" agree.
///
/// Lots for securities this household never holds are not returned at all — "worth selling" is a
/// household fact, not a market one.
///
/// A lot keeps its account, so two brokers holding ICICI Bank at the same price stay two separate rows:
/// the broker is how you tell which of identical positions to actually do the selling in. A lot whose
/// account no longer exists is dropped — it can't be associated with one of the household's accounts.
///
/// This is diagnostic, not advice: it sizes a tax saving, it doesn't say "sell".
/// </summary>
public sealed class HarvestIdeasService
{
    private readonly ITeldaRexDbContext _db;
    private readonly IPriceClient _prices;

    public HarvestIdeasService(ITeldaRexDbContext db, IPriceClient prices)
    {
        _db = db;
        _prices = prices;
    }

    public async Task<HarvestIdeasSummary> GetAsync(Guid householdId, CancellationToken ct = default)
    {
        var rows = await _db.SecurityTransactions
            .Where(t => t.HouseholdId == householdId)
            .Join(_db.Securities, t => t.SecurityId, s => s.Id, (t, s) => new { t, s })
            // The broker the lot sits in — FIFO keys on (account, security), so the account travels with each leg.
            .Join(_db.Accounts, x => x.t.AccountId, a => a.Id, (x, a) => new { x.t, x.s, AccountName = a.Name })
            .ToListAsync(ct);

        // With no security legs there are no lots and no gains, so pricing and FX lookups are
        // skipped.
        if (rows.Count == 0) return HarvestIdeasSummary.Empty;

        var today = DateOnly.FromDateTime(DateTime.Today);
        var thisFy = TaxBucketCalculator.FinancialYearOf(today);
        var rules = TaxBucketCalculator.RulesForFy(thisFy);

        var symbols = rows.Select(x => x.s.Symbol).Distinct().ToArray();
        var quotes = await _prices.GetEquitiesAsync(symbols, ct);
        var price = quotes.Where(q => q.Price > 0)
            .ToDictionary(q => q.Symbol, q => q.Price, StringComparer.OrdinalIgnoreCase);

        // Current FX straight to INR, so every held leg is valued on one basis.
        var fx = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) { ["INR"] = 1m };
        foreach (var c in rows.Select(x => x.s.Currency).Distinct().Where(c => !fx.ContainsKey(c)))
            fx[c] = await _prices.GetFxRateAsync(c, "INR", null, ct) ?? 0m;

        var gains = new List<TaxableGain>();
        var candidates = new List<(HarvestCandidate C, string AccountName)>();

        // Account is part of the lot's identity (a holding never moves brokers) and of the harvest's
        // result: "sell these 12 shares of ICICI Bank" is only actionable as "... in account X".
        foreach (var group in rows.GroupBy(x => (x.t.AccountId, x.t.SecurityId)))
        {
            var security = group.First().s;   // every leg in the group shares (Kind, Currency)

            LotReplayResult replay;
            if (security.Kind is SecurityKind.Equity or SecurityKind.MutualFund)
            {
                replay = FifoLotEngine.Replay(LotEngineKeys.ToLegs(group.Select(x => x.t)).ToList());

                foreach (var rg in replay.RealizedGains)
                    if (TaxBucketCalculator.FinancialYearOf(rg.SellDate) == thisFy)
                        gains.Add(new TaxableGain(
                            rg.AcquiredDate, rg.SellDate, rg.Gain, security.Kind,
                            IsEquityOriented: security.Kind == SecurityKind.MutualFund
                                              || EquityClassifier.ForCurrency(security.Currency) == AssetClass.EquityIndia));
            }
            else
            {
                // Any other kind opens no lot that can be replayed, so it adds neither gains nor
                // candidates.
                continue;
            }

            if (replay.OpenQuantity <= 0) continue;                      // fully sold — nothing open to harvest
            // Symbols are matched case-insensitively against quotes with a positive price, so a
            // zero or negative quote leaves the holding out.
            if (!price.TryGetValue(security.Symbol, out var p)) continue; // unpriced: excluded, never plugged with 0
            // A currency whose FX lookup returned nothing was stored as 0, and this check drops
            // those holdings.
            if (!fx.TryGetValue(security.Currency, out var rate) || rate <= 0) continue; // FX unpriced: same — never plug with 0

            // Which side of the dial a candidate is on UNDER THE RULES THAT ACTUALLY GOVERN IT TODAY — never
            // the side of when it was bought.
            var groups = replay.OpenLots
                .Select(l => new
                {
                    Lot = l,
                    IsLongTerm = today > l.AcquiredDate.AddMonths(rules.EquityLtcgMonths),
                    Loss = (l.UnitCost - p) * l.Quantity * rate,  // INR — NEVER netted across currencies
                })
                .Where(l => l.Loss > 0)   // only lots trading below their cost; profitable lots aren't ideas
                .GroupBy(l => l.IsLongTerm);

            foreach (var part in groups)
                candidates.Add((new HarvestCandidate(
                    security.Symbol,
                    security.Name,
                    part.Sum(l => l.Lot.Quantity),
                    Math.Round(part.Sum(l => l.Loss), 0),
                    part.Key), group.First().AccountName));
        }

        // This financial year's realized equity gains, as the tax bucket sees them.
        var year = TaxBucketCalculator.Compute(gains, Array.Empty<(DateOnly, decimal)>(), 0.30m)
            .FirstOrDefault(y => y.FyStartYear == thisFy);
        // If there are no gains this financial year, Compute has no matching year and both
        // realized totals fall back to zero.
        var stcgRealized = year?.EquityStcg ?? 0m;
        var ltcgRealized = year?.EquityLtcgTaxable ?? 0m;

        // Candidates carry no account; the lookup puts the broker back on each idea.
        var byName = candidates.ToLookup(c => c.C, c => c.AccountName);
        var plan = HarvestPlanner.Plan(candidates.Select(c => c.C), stcgRealized, ltcgRealized, rules);

        return new HarvestIdeasSummary(
            plan.Ideas.Select(i => new HarvestIdeaView(
                i.Candidate.Symbol, i.Candidate.Name,
                byName[i.Candidate].First(),
                i.Candidate.Quantity, i.Candidate.LossInr, i.Candidate.IsLongTerm, i.EstTaxSaved)).ToList(),
            plan.TotalEstTaxSaved, stcgRealized, ltcgRealized);
    }
}
