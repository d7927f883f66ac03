/*
 * Sets a finished tax year's filed return against its plan, head by head, and turns the gaps and
 * the way tax was settled into notes on the year and suggestions for the next. Build pairs each
 * PlannedYear field with its FiledYear field, keeps the heads that are non-zero on either side,
 * and flags income heads whose gap passes Matters. Checks on late payment or refund, regime, gains
 * and instalments follow, all in one pass with no shared state. Money renders every amount
 * unsigned in Indian digit grouping.
 */
using System.Globalization;
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Tax;

/// <summary>One line of the year's tax as planned against as filed. When there was no plan for the year, the planned column holds
/// what was seen in the accounts.</summary>
public sealed record ReviewLine(string Head, decimal Planned, decimal Filed)
{
    /// <summary>What the return says beyond what the plan says. Positive: more income, or more tax, than planned; negative the
    /// reverse.</summary>
    public decimal Difference => Filed - Planned;
}

public sealed record TaxInsight(InsightTone Tone, string Title, string Detail);

/// <summary>The tax year once it is over: what the return says set against what the plan for it said, with the differences explained
/// and suggestions for the next year. Everything is pure arithmetic over the entered and imported fields.</summary>
public sealed record TaxYearReviewResult(
    FinancialYear Year,
    bool HadPlan,
    IReadOnlyList<ReviewLine> Lines,
    IReadOnlyList<TaxInsight> Insights,
    IReadOnlyList<TaxInsight> NextYear);

/// <summary>
/// Holds only pure functions over the plan and return figures, so Build can be called in any order
/// or repeatedly with the same result.
/// </summary>
public static class TaxYearReview
{
    /// <summary>
    /// hadPlan changes only the wording, not the arithmetic; unrealisedLongTermEquityGain defaults
    /// to 0, which turns off the tax-free booking suggestion.
    /// </summary>
    public static TaxYearReviewResult Build(FinancialYear year, PlannedYear plan, bool hadPlan, FiledYear filed,
        decimal unrealisedLongTermEquityGain = 0)
    {
        // A head that is zero both planned and filed is dropped, so Lines holds up to eight
        // entries, in this order.
        var lines = new List<ReviewLine>
            {
                new("Salary", plan.Salary, filed.Salary),
                new("House property", plan.HouseProperty, filed.HouseProperty),
                new("Business", plan.Business, filed.Business),
                new("Interest, dividends and other", plan.OtherSources, filed.OtherSources),
                new("Short-term gains", plan.ShortTermGains, filed.ShortTermGains),
                new("Long-term gains", plan.LongTermGains, filed.LongTermGains),
                new("Taxable income", plan.TotalIncome, filed.TotalIncome),
                new("Tax", plan.Tax, filed.Tax),
            }.Where(l => l.Planned != 0 || l.Filed != 0).ToList();

        var insights = new List<TaxInsight>();
        var nextYear = new List<TaxInsight>();
        var forPlan = hadPlan ? "planned" : "seen in your accounts";

        // Taxable income and Tax are totals of the heads above, so they stay in Lines but get no
        // insight of their own.
        foreach (var line in lines.Where(l => l.Head is not ("Taxable income" or "Tax") && Matters(l.Planned, l.Filed)))
        {
            // A zero Difference cannot reach here, since Matters needs a gap of at least 10,000;
            // the else branch is therefore always filed below plan.
            if (line.Difference > 0)
            {
                insights.Add(new TaxInsight(InsightTone.Watch,
                    $"{line.Head}: {Money(line.Difference)} more than {forPlan}",
                    line.Planned == 0
                        ? $"None was {forPlan}; the return shows {Money(line.Filed)}. If it came through an account the app does not read, add that account, or a line in the year, so next year's plan sees it."
                        : $"{Money(line.Planned)} {forPlan}, {Money(line.Filed)} filed."));
            }
            else
            {
                insights.Add(new TaxInsight(InsightTone.Good,
                    $"{line.Head}: {Money(-line.Difference)} less than {forPlan}",
                    $"{Money(line.Planned)} {forPlan}, {Money(line.Filed)} filed."));
            }
        }

        // Anything still owed at filing, counted only to tell that nothing was due.
        var settled = filed.SelfAssessmentTax + filed.InterestAndFees;
        // The three outcomes exclude each other, and tax paid late wins over a refund. A refund
        // counts only above the larger of 10,000 and a tenth of the tax: with tax of 300,000 it
        // must exceed 30,000.
        if (filed.SelfAssessmentTax > 0)
        {
            insights.Add(new TaxInsight(InsightTone.Act, Money(filed.SelfAssessmentTax) + " was paid after the year ended",
                filed.InterestAndFees > 0 ? "With " + Money(filed.InterestAndFees) + " of interest and fees (234B/234C) for paying it late." : "Advance tax fell short of the year's tax."));
            nextYear.Add(new TaxInsight(InsightTone.Act, "Pay advance tax in instalments",
                "15% by 15 June, 45% by 15 September, 75% by 15 December, all by 15 March. Tax on a gain can wait for the next instalment after the sale."));
        }
        else if (filed.Refund > Math.Max(10_000m, filed.Tax * .10m))
        {
            insights.Add(new TaxInsight(InsightTone.Watch, Money(filed.Refund) + " came back as a refund",
                "More was paid during the year than the year's tax: money that could have stayed invested."));
            nextYear.Add(new TaxInsight(InsightTone.Watch, "Pay less in advance",
                "Declare investments to your employer so salary TDS falls, or keep advance tax to what the plan shows."));
        }
        else if (settled == 0 && filed.Tax > 0)
        {
            insights.Add(new TaxInsight(InsightTone.Good, "Tax was paid on time", "TDS and advance tax met the year's tax; nothing was due when filing."));
        }

        // Regime: what the other regime would have cost, on the plan's figures.
        var regime = filed.Regime ?? plan.Regime;
        // With no regime on the return or the plan, both comparisons fall to the new regime's
        // figures.
        var paid = regime == TaxRegimeChoice.Old ? plan.TaxOld : plan.TaxNew;
        var other = regime == TaxRegimeChoice.Old ? plan.TaxNew : plan.TaxOld;
        // A note appears only when the regime used beat the other by 5,000 or more: new at 180,000
        // against old at 190,000 gives "new regime looked ₹10,000 cheaper".
        if (paid > 0 && other - paid >= 5_000m)
            nextYear.Add(new TaxInsight(InsightTone.Good, $"The {(regime == TaxRegimeChoice.Old ? "old" : "new")} regime looked {Money(other - paid)} cheaper",
                "On this year's figures. Compare again once next year's salary and deductions are known; a salaried person can switch every year."));

        if (filed.ShortTermGains > 50_000)
            nextYear.Add(new TaxInsight(InsightTone.Watch, Money(filed.ShortTermGains) + " of short-term gains",
                "Equity held past 12 months pays 12.5% instead of 20%, and the first ₹1.25 L of long-term gains each year is free."));
        // A net long-term loss counts as zero gain: gains of 40,000 leave 85,000 of exemption, a
        // loss leaves all 125,000.
        var ltcgExemptionLeft = Math.Max(0m, 125_000m - Math.Max(0, filed.LongTermGains));
        if (ltcgExemptionLeft > 25_000 && unrealisedLongTermEquityGain > 0)
            nextYear.Add(new TaxInsight(InsightTone.Good, "Up to " + Money(Math.Min(ltcgExemptionLeft, unrealisedLongTermEquityGain)) + " of long-term gains could be booked tax-free",
                "This year left part of the ₹1.25 L equity exemption unused. Selling and buying back long-held equity raises its cost without tax."));

        if (filed.Tax > 0)
        {
            // Tax of 150,000 against TDS of 90,000 leaves 60,000, so the first instalment shown is
            // 9,000.
            var shortfall = Math.Max(0, filed.Tax - filed.Tds);
            if (shortfall >= 10_000)
                nextYear.Add(new TaxInsight(InsightTone.Watch, "First instalment: about " + Money(shortfall * .15m) + " by 15 June",
                    "15% of the " + Money(shortfall) + " TDS did not cover this year, if next year looks the same."));
        }

        return new TaxYearReviewResult(year, hadPlan, lines, insights, nextYear);
    }

    /// <summary>
    /// The gap must be both at least 10,000 and a tenth of the larger side: 80,000 to 95,000 passes
    /// (15,000 against 9,500), 500,000 to 540,000 does not (40,000 against 54,000).
    /// </summary>
    private static bool Matters(decimal a, decimal b) => Math.Abs(b - a) >= 10_000m && Math.Abs(b - a) >= .10m * Math.Max(Math.Abs(a), Math.Abs(b));
    /// <summary>
    /// Drops the sign, so callers word the direction themselves; 1234567 prints as ₹12,34,567.
    /// </summary>
    private static string Money(decimal v) => "₹" + Math.Round(Math.Abs(v), 0).ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));
}
