/*
 * Turns filed return years into a list of TaxInsight messages, each with a tone, a headline and a
 * detail line. The latest year is compared with the one before for tax movement and a change of
 * regime. Interest, fees and the deducted-at-source share are then totalled over every year, while
 * self-assessment and refund size are judged on the latest year alone. Small helpers format years,
 * regime names, percentages and rupee amounts.
 */
using System.Globalization;
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Tax;

/// <summary>
/// The filed years against one another: how the tax moved against the income, a change of regime,
/// interest and fees, tax left to self-assessment, large refunds and the share deducted at source.
/// </summary>
public static class TaxHistory
{
    /// <summary>
    /// Reads index 0 as the latest year and index 1 as the previous one, so the caller must pass
    /// the years newest first. Insights come back in the order of the checks below, and an empty
    /// list gives an empty result.
    /// </summary>
    public static IReadOnlyList<TaxInsight> Insights(IReadOnlyList<FiledReturnYear> years)
    {
        var insights = new List<TaxInsight>();
        if (years.Count == 0) return insights;

        // newest first.
        var latest = years[0];

        if (years.Count > 1)
        {
            var previous = years[1];
            var change = latest.Tax - previous.Tax;
            // A zero base gives 0 instead of dividing by zero. Example: income from 10,00,000 to
            // 12,00,000 gives 0.20.
            var incomeGrowth = previous.GrossIncome > 0 ? (latest.GrossIncome - previous.GrossIncome) / previous.GrossIncome : 0m;
            var taxChange = previous.Tax > 0 ? change / previous.Tax : 0m;

            if (change != 0)
            {
                // Tax must outgrow income by more than two percentage points. Example: tax from
                // 1,00,000 to 1,30,000 gives 0.30, which is above 0.20 + 0.02, so the tone is
                // Watch.
                var faster = previous.Tax > 0 && taxChange > incomeGrowth + 0.02m;
                insights.Add(new TaxInsight(faster ? InsightTone.Watch : InsightTone.Neutral,
                    $"Tax {(change > 0 ? "up" : "down")} {Money(change)} on {Label(previous.Year)}",
                    $"{Label(latest.Year)}: {Money(latest.Tax)} on {Money(latest.GrossIncome)} of income, against {Money(previous.Tax)} on {Money(previous.GrossIncome)}. " +
                    $"The effective rate went from {Pct(previous.EffectiveRate)} to {Pct(latest.EffectiveRate)}" +
                    (faster ? ", faster than the income grew." : ".")));
            }

            // Fires only when both years record a regime, and either direction of switch is marked
            // Good.
            if (latest.Regime is { } now && previous.Regime is { } before && now != before)
            {
                insights.Add(new TaxInsight(InsightTone.Good,
                    $"Filed under the {Name(now)} regime, after the {Name(before)}",
                    $"{Label(previous.Year)} was filed under the {Name(before)} regime and {Label(latest.Year)} under the {Name(now)}."));
            }
        }

        // Unlike the checks around it, this one sums over every filed year, not just the latest.
        var feeYears = years.Where(y => y.Interest > 0).ToList();
        if (feeYears.Count > 0)
        {
            insights.Add(new TaxInsight(InsightTone.Act,
                $"{Money(feeYears.Sum(y => y.Interest))} paid in interest and fees",
                $"Charged in {string.Join(", ", feeYears.Select(y => Label(y.Year)))} (sections 234A, 234B, 234C and 234F): tax paid late, or short in the advance instalments. Paying advance tax on the quarter's income avoids it."));
        }

        if (latest.SelfAssessment > 10_000)
        {
            insights.Add(new TaxInsight(InsightTone.Watch,
                $"{Money(latest.SelfAssessment)} was left to the filing in {Label(latest.Year)}",
                "Tax paid as self-assessment after the year is tax that was not deducted or paid in advance during it; income without TDS (gains, interest, rent) is the usual reason."));
        }

        // The bar is the larger of ₹5,000 and 5% of the year's tax. For tax of 2,00,000 the bar is
        // 10,000, so an 8,000 refund is not flagged.
        if (latest.Refund > Math.Max(5000, latest.Tax * 0.05m))
        {
            insights.Add(new TaxInsight(InsightTone.Watch,
                $"{Money(latest.Refund)} came back as a refund for {Label(latest.Year)}",
                "More was deducted at source than the year's tax. Declaring deductions and investments to the employer early keeps that money through the year instead of waiting for the refund."));
        }

        var paid = years.Sum(y => y.Paid);
        if (paid > 0)
        {
            var deducted = years.Sum(y => y.Withheld) / paid;
            insights.Add(new TaxInsight(InsightTone.Neutral,
                $"{Pct(deducted)} of the tax was deducted at source",
                $"Over {years.Count} filed year{(years.Count == 1 ? "" : "s")}, {Money(years.Sum(y => y.Withheld))} was TDS or TCS, {Money(years.Sum(y => y.AdvanceTax))} advance tax and {Money(years.Sum(y => y.SelfAssessment))} self-assessment."));
        }

        return insights;
    }

    /// <summary>
    /// Years starting at or after FinancialYear.TaxYearFrom read "tax year", and earlier ones read
    /// "FY".
    /// </summary>
    private static string Label(FinancialYear y) =>
        y.StartYear >= FinancialYear.TaxYearFrom ? "tax year " + y.Short : "FY " + y.Short;

    /// <summary>
    /// Any choice other than Old reads "new".
    /// </summary>
    private static string Name(TaxRegimeChoice r) => r == TaxRegimeChoice.Old ? "old" : "new";
    /// <summary>
    /// A share of 0.1234 renders as "12.3%".
    /// </summary>
    private static string Pct(decimal share) => (share * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The sign is dropped, so callers word the direction themselves. Amounts are rounded to whole
    /// rupees with Indian grouping: 1234567.4 gives "₹12,34,567".
    /// </summary>
    private static string Money(decimal v) => "₹" + Math.Round(Math.Abs(v), 0).ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));
}
