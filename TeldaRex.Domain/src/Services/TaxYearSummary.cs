using System;
using System.Collections.Generic;
using System.Linq;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

/// <summary>One Indian financial year of capital gains, up to planning quality.</summary>
public sealed record TaxYearSummary(int FyStartYear)
{
    public decimal EquityStcg { get; init; }
    public decimal EquityLtcg { get; init; }
    public decimal EquityLtcgTaxable { get; init; }
    public decimal SlabIncome { get; init; }
    public decimal DividendIncome { get; init; }
    public decimal EstimatedTax { get; init; }

    /// <summary>
    /// Two-digit end year, zero-padded: 2024 gives "FY 2024-25", 2099 gives "FY 2099-00".
    /// </summary>
    public string FyLabel => $"FY {FyStartYear}-{(FyStartYear + 1) % 100:00}";
}

/// <summary>
/// The totals you plan against come from here, not from a year-end interview.
/// Gains and dividends are bucketed by financial year; debt funds only ever
/// appear under slab income, however long they were held.
/// </summary>
public static class TaxBucketCalculator
{
    /// <summary>
    /// Rates are chosen by the financial year of sale: years before FY 2024-25
    /// use the older equity rates and exemption, later years the current ones.
    /// </summary>
    public static CapitalGainsRuleSet RulesForFy(int fyStartYear) =>
        fyStartYear < 2024
            ? new CapitalGainsRuleSet(0.15m, 0.10m, 100000m, 12)
            : new CapitalGainsRuleSet(0.20m, 0.125m, 125000m, 12);

    /// <summary>
    /// Indian financial years start on 1 April, so 15 March 2025 falls in FY 2024 and 1 April 2025
    /// in FY 2025.
    /// </summary>
    public static int FinancialYearOf(DateOnly date) => date.Month >= 4 ? date.Year : date.Year - 1;

    public static IReadOnlyList<TaxYearSummary> Compute(
        IEnumerable<TaxableGain> gains,
        IEnumerable<(DateOnly Date, decimal Amount)> dividends,
        decimal marginalRate = 0.30m)
    {
        var buckets = gains.GroupBy(g => FinancialYearOf(g.SellDate));

        var byFy = new Dictionary<int, (decimal Stcg, decimal Ltcg, decimal Slab, decimal Div)>();

        foreach (var fy in buckets)
        {
            // A missing year starts from an all-zero tuple; the tuple is a value copy, so it must
            // be written back after accumulating.
            byFy.TryGetValue(fy.Key, out var acc);

            foreach (var gain in fy)
            {
                if (IsEquityBucket(gain))
                {
                    // Holding rules follow the year of sale, not the year of purchase.
                    var rules = RulesForFy(fy.Key);
                    // Strictly after the month threshold: a sale exactly twelve months after
                    // acquisition still counts as short-term.
                    if (gain.SellDate > gain.AcquiredDate.AddMonths(rules.EquityLtcgMonths))
                        acc.Ltcg += gain.Gain;
                    else
                        acc.Stcg += gain.Gain;
                }
                else
                {
                    // Debt funds: always slab, regardless of holding period.
                    acc.Slab += gain.Gain;
                }
            }

            // Without this write-back the accumulated totals for the year would be lost.
            byFy[fy.Key] = acc;
        }

        foreach (var (date, amount) in dividends)
        {
            var fy = FinancialYearOf(date);
            // Dividends can create a year that has no gains at all.
            byFy.TryGetValue(fy, out var acc);
            acc.Div += amount;
            byFy[fy] = acc;
        }

        return byFy
            .OrderBy(kv => kv.Key)
            .Select(kv =>
            {
                var rules = RulesForFy(kv.Key);
                var (stcg, ltcg, slab, div) = kv.Value;
                // The exemption applies to the year's net equity LTCG; with 150000 in FY 2024,
                // 25000 is taxable at 12.5%.
                var taxableLtcg = Math.Max(0m, ltcg - rules.EquityLtcgExemption);
                // Net losses in a bucket are floored at zero rather than carried forward or offset
                // across buckets; dividends and slab gains share one floor.
                var estimated = Math.Max(0m, stcg) * rules.EquityStcgRate
                              + taxableLtcg * rules.EquityLtcgRate
                              + Math.Max(0m, slab + div) * marginalRate;

                return new TaxYearSummary(kv.Key)
                {
                    EquityStcg = stcg,
                    EquityLtcg = ltcg,
                    EquityLtcgTaxable = taxableLtcg,
                    SlabIncome = slab,
                    DividendIncome = div,
                    EstimatedTax = decimal.Round(estimated, 0),
                };
            })
            .ToList();
    }

    private static bool IsEquityBucket(TaxableGain gain) =>
        gain.Kind is SecurityKind.Equity or SecurityKind.Etf ||
        (gain.Kind == SecurityKind.MutualFund && gain.IsEquityOriented);
}
