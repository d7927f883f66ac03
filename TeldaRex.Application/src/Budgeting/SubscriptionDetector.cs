using System.Globalization;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Budgeting;

/// <summary>
/// Spots the recurring charges hiding among a person's purchases, from
/// the shape of the data rather than from a list someone curates:
/// a subscription is the same payee, billed at much the same amount,
/// on a beat.
///
/// The thresholds any algorithm needs are here, said aloud, and they
/// favour leaving a subscription out over inventing one: four charges
/// to call a weekly rhythm, three for a monthly or quarterly one, two
/// for a half-yearly or yearly one, and for every recency-sensitive
/// figure a grace of roughly half a period, at least a week, past the
/// next due date.
/// </summary>
public static class SubscriptionDetector
{
    /// <summary>
    /// Walked shortest first. Each names its gap in days and the charges
    /// that make the gap more than an accident.
    /// </summary>
    private static readonly Band[] Bands =
    [
        new(BillingCycle.Weekly, 6, 8, MinCharges: 4),
        new(BillingCycle.Monthly, 27, 33, MinCharges: 3),
        new(BillingCycle.Quarterly, 85, 97, MinCharges: 3),
        new(BillingCycle.HalfYearly, 175, 190, MinCharges: 2),
        new(BillingCycle.Yearly, 350, 380, MinCharges: 2),
    ];

    /// <summary>
    /// Household-level basics that recur like a subscription but are
    /// not one: loans, insurance, utilities, rent, the society's dues
    /// and the like. Matched by name against a charge's category and
    /// against the group that category sits in.
    /// </summary>
    private static readonly HashSet<string> NotSubscriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Loans",
        "Insurance",
        "Household help",
        "Groceries",
        "Education",
        "Taxes",
        "Rent",
        "Maintenance & society charges",
        "Electricity",
        "Water",
        "Cooking gas",
        "Property tax",
        "Fuel",
    };

    /// <summary>
    /// How much worth a charge may drift and still be counted the same
    /// price. DTH recharges come in 469s and 499s; the gas refill
    /// wobbles by twenty rupees a month.
    /// </summary>
    private const decimal AmountTolerance = 0.20m;

    /// <summary>
    /// A band's days are inclusive at both ends; the bands never overlap, so a median gap picks at
    /// most one, and gaps between them (say 9 to 26 days) pick none.
    /// </summary>
    private sealed record Band(BillingCycle Cycle, int MinDays, int MaxDays, int MinCharges);

    public static IReadOnlyList<DetectedSubscription> Detect(
        IEnumerable<SubscriptionCharge> charges,
        DateOnly today)
    {
        var found = new List<DetectedSubscription>();

        // A payee is matched on its merchant key, never on the text.
        // Charges without a key are not part of this view.
        foreach (var payee in charges.Where(c => !string.IsNullOrWhiteSpace(c.MerchantKey)).GroupBy(c => c.MerchantKey!))
        {
            // A charge is a day on the books with its money, and a day
            // can hold more than one. They are one bill; it is the day
            // that is the occurrence, for both the beat and the amount.
            var dates = payee.GroupBy(c => c.Date)
                .Select(d => (d.Key, Amount: d.Sum(c => c.Amount), Latest: d.Last()))
                .OrderBy(d => d.Key)
                .ToList();

            // Category, icon and account all come from the last charge on the newest day, so a
            // payee recategorised lately is judged by its new category.
            var latest = dates[^1].Latest;

            // A missing category is looked up as an empty name and so is never excluded on that
            // account.
            if (NotSubscriptions.Contains(latest.CategoryName ?? ""))
                continue;

            // The group the category sits in counts as well.
            if (NotSubscriptions.Contains(latest.ParentCategoryName ?? ""))
                continue;

            // A payee needs both a beat and a steady amount to count.
            var cycle = CycleOf(dates.Select(d => d.Key).ToList());

            if (cycle is null || !AmountsRepeat(dates.Select(d => d.Amount).ToList()))
                continue;

            // Half a period past the next due date, and at least a week,
            // is allowed before a payee's beat is thought to have stopped.
            var next = Next(latest.Date, cycle.Value);
            // Monthly gives 365 over 12, that is 30, halved to 15; weekly's 3 is lifted to the
            // floor of 7, and yearly gets 182.
            var grace = Math.Max(7, Days(cycle.Value) / 2);

            // What has been paid in the month that is here, whatever
            // the cycle and whatever the next bill holds.
            var paidThisMonth = dates
                .Where(d => d.Key.Year == today.Year && d.Key.Month == today.Month)
                .Sum(d => d.Amount);

            // The amount shown is the newest day's total, not the typical one, so a one-off wobble
            // shows through.
            found.Add(new(
                payee.Key,
                Title(payee.Key),
                latest.CategoryName,
                latest.IconKey,
                latest.AccountName,
                cycle.Value,
                dates[^1].Amount,
                latest.Date,
                next,
                dates.Count,
                paidThisMonth,
                today <= next.AddDays(grace)));
        }

        // Order follows the grouping of payees, not the due date.
        return found;
    }

    /// <summary>
    /// The date a period after this one, in the calendar the charge
    /// lands on: a month after the 12th is the 12th, and where the
    /// month is shorter it is that month's last day.
    /// </summary>
    public static DateOnly Next(DateOnly date, BillingCycle cycle) => cycle switch
    {
        BillingCycle.Weekly => date.AddDays(7),
        BillingCycle.Monthly => date.AddMonths(1),
        BillingCycle.Quarterly => date.AddMonths(3),
        BillingCycle.HalfYearly => date.AddMonths(6),
        _ => date.AddYears(1),
    };

    /// <summary>How many of these in a year — what a yearly charge is worth towards the whole.</summary>
    public static int PerYear(BillingCycle cycle) => cycle switch
    {
        BillingCycle.Weekly => 52,
        BillingCycle.Monthly => 12,
        BillingCycle.Quarterly => 4,
        BillingCycle.HalfYearly => 2,
        _ => 1,
    };

    /// <summary>
    /// A rough year of each — 365 over how many fit in one. Only used
    /// to cut the grace down from it.
    /// </summary>
    private static int Days(BillingCycle cycle) => 365 / PerYear(cycle);

    /// <summary>
    /// What beat these dates fall on: the middle gap picks the band,
    /// and the band asks for its own number of charges.
    /// </summary>
    private static BillingCycle? CycleOf(IReadOnlyList<DateOnly> dates)
    {
        if (dates.Count < 2)
            return null;

        // Each gap is the day count between neighbouring paid days; with three dates on the 1st,
        // 31st and 62nd, the gaps are 30 and 31.
        var gaps = dates.Zip(dates.Skip(1), (a, b) => b.DayNumber - a.DayNumber).ToList();
        // The upper middle is taken when the count is even: gaps of 7, 30, 31 and 90 give 31, so
        // one odd gap cannot set the beat.
        var typical = gaps.Order().ElementAt(gaps.Count / 2);

        var band = Bands.FirstOrDefault(b => typical >= b.MinDays && typical <= b.MaxDays);

        if (band is null || dates.Count < band.MinCharges)
            return null;

        // A beat is made by at least three gaps in four: each within the
        // band, or within twice the band where a charge was skipped.
        var beats = gaps.Count(g =>
            g >= band.MinDays && g <= band.MaxDays ||
            g >= band.MinDays * 2 && g <= band.MaxDays * 2);

        // With four gaps three must beat; with two gaps both must, since 1 times 4 is short of 2
        // times 3.
        return beats * 4 >= gaps.Count * 3 ? band.Cycle : null;
    }

    /// <summary>
    /// At least four in five land within the tolerance of the middle
    /// one — the DTH charge's 469s and 499s pass.
    /// </summary>
    private static bool AmountsRepeat(IReadOnlyList<decimal> amounts)
    {
        // Never reached with fewer than two amounts, as a payee without a cycle is passed over
        // first. A zero middle amount lets only zeros count as within.
        var typical = amounts.Order().ElementAt(amounts.Count / 2);
        // With a middle of 499 and the tolerance at a fifth, anything from 399.20 to 598.80
        // counts; 469 does.
        var within = amounts.Count(a => Math.Abs(a - typical) <= typical * AmountTolerance);

        // Five amounts allow one stray; four or fewer allow none.
        return within * 5 >= amounts.Count * 4;
    }

    private static string Title(string key) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key.ToLowerInvariant());
}
