using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

/// <summary>A position with unrealized losses that are candidates for harvesting, expressed as
/// an estimated INR capital loss (a positive number = loss to harvest) and whether it's LTCG-style.</summary>
public sealed record HarvestCandidate(string Symbol, string Name, decimal Quantity, decimal LossInr, bool IsLongTerm);

/// <summary>A planned harvest: which position, how much of the loss is offset against STCG vs LTCG,
/// and the estimated INR tax saved.</summary>
public sealed record HarvestIdea(HarvestCandidate Candidate, decimal OffsetStcg, decimal OffsetLtcg, decimal EstTaxSaved);

/// <summary>
/// Result of a planning run; TotalEstTaxSaved is the sum of the ideas' rounded EstTaxSaved values.
/// </summary>
public sealed record HarvestPlan(IReadOnlyList<HarvestIdea> Ideas, decimal TotalEstTaxSaved)
{
    public static readonly HarvestPlan Empty = new(Array.Empty<HarvestIdea>(), 0m);
}

/// <summary>Deterministic tax-loss harvesting. A realized/expected loss saves tax at the gain's rate:
/// STCG loss offsets STCG first, then LTCG; LTCG loss offsets LTCG. Only the losses
/// needed to cancel existing short/long gains are planned — harvesting beyond that just carries
/// losses forward, so we surface the optimal set and the clear tax saved.</summary>
public static class HarvestPlanner
{
    /// <param name="realizedStcg">Current short-term gains this FY (INR, ≥0).</param>
    /// <param name="taxableLtcg">Current taxable long-term gains this FY (INR, ≥0).</param>
    public static HarvestPlan Plan(IEnumerable<HarvestCandidate> candidates, decimal realizedStcg, decimal taxableLtcg, CapitalGainsRuleSet rules)
    {
        decimal needStcg = Math.Max(0m, realizedStcg);
        decimal needLtcg = Math.Max(0m, taxableLtcg);
        // With no gains to cancel, no loss saves tax this year, so the plan is empty.
        if (needStcg == 0m && needLtcg == 0m) return HarvestPlan.Empty;

        var ideas = new List<HarvestIdea>();
        // STCG losses (biggest first) — they offset the higher short-term rate.
        foreach (var c in candidates.Where(c => c.LossInr > 0m).OrderByDescending(c => !c.IsLongTerm).ThenByDescending(c => c.LossInr))
        {
            decimal loss = c.LossInr;
            decimal offStcg = 0, offLtcg = 0;
            if (!c.IsLongTerm)
            {
                offStcg = Math.Min(loss, needStcg);
                loss -= offStcg;
                needStcg -= offStcg;
            }
            // Short-term losses fall through to here with whatever the STCG offset left over, so
            // they can also cancel LTCG.
            offLtcg = Math.Min(loss, needLtcg);
            needLtcg -= offLtcg;

            // Rounded to whole INR; e.g. 10,000 offset at 0.20 STCG plus 5,000 at 0.125 LTCG gives
            // 2,625.
            decimal saved = decimal.Round(offStcg * rules.EquityStcgRate + offLtcg * rules.EquityLtcgRate, 0);
            // A candidate whose offsets round to zero saving is left out of the plan.
            if (saved > 0m) ideas.Add(new HarvestIdea(c, offStcg, offLtcg, saved));

            // Stop once both gains are fully cancelled; later losses would only carry forward.
            if (needStcg <= 0m && needLtcg <= 0m) break;
        }
        if (ideas.Count == 0) return HarvestPlan.Empty;
        return new HarvestPlan(ideas, ideas.Sum(i => i.EstTaxSaved));
    }
}
