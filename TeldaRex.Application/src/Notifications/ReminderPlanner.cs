/*
 * Turns loan demands, property bills, EMI instalments, RSU vests and insurance policies into
 * PlannedReminder records, expanding each dated item across its configured lead days. A reminder
 * is kept only when its fire date lies between today and today plus HorizonDays, both inclusive,
 * and FireAt turns that date into a UTC instant in the injected zone. The result is not sorted: it
 * follows the source order of demands, bills, instalments, vests and then policies. The same
 * inputs always give the same dedup keys.
 */
using System.Globalization;
using System.Text.Json;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Notifications;

/// <summary>
/// A date-aware reminder, shaped for the operating system's scheduler.
///
/// The dedup key is built from the entity and the date the reminder concerns, so
/// re-planning the same state yields the same keys.
/// </summary>
public sealed record PlannedReminder(
    NotificationKind Kind,
    string DedupKey,
    string Title,
    string Body,
    string Route,
    DateOnly DueDate,
    DateTimeOffset FireAtUtc,
    Guid SourceId);

/// <summary>
/// Produces the reminder plan from state and today's date. Pure: the time zone and
/// the date are injected, so it is fixture-testable and identical wherever it runs.
/// </summary>
public static class ReminderPlanner
{
    /// <summary>
    /// Wraps the policies in a ReminderSources whose other two collections are empty, then
    /// delegates to the full overload.
    /// </summary>
    public static IReadOnlyList<PlannedReminder> Plan(
        IEnumerable<InsurancePolicy> policies,
        ReminderSettings settings,
        DateOnly today,
        TimeZoneInfo timeZone)
    {
        return Plan(new ReminderSources(policies.ToList(), [], []), settings, today, timeZone);
    }

    public static IReadOnlyList<PlannedReminder> Plan(
        ReminderSources sources,
        ReminderSettings settings,
        DateOnly today,
        TimeZoneInfo timeZone)
    {
        // A disabled plan returns this empty list, never null.
        var planned = new List<PlannedReminder>();
        if (!settings.Enabled)
        {
            return planned;
        }

        // Worked example: today 1 Mar with HorizonDays 30 gives 31 Mar, so a fire date of 31 Mar
        // is kept and 1 Apr is dropped.
        var horizonEnd = today.AddDays(settings.HorizonDays);

        foreach (var demand in sources.Demands)
        {
            var route = $"assets/property/{demand.PropertyId}";
            // Distinct stops a lead day that is listed twice from producing two reminders with the
            // same dedup key.
            foreach (var lead in settings.DemandLeadDays.Distinct())
            {
                var fireDate = demand.DueDate.AddDays(-lead);
                // A fire date already in the past is skipped rather than moved to today: with a
                // due date of 10 Mar, lead 3 and today 8 Mar, that lead yields nothing.
                if (fireDate < today || fireDate > horizonEnd) continue;
                planned.Add(new PlannedReminder(
                    NotificationKind.DemandDue,
                    $"demand:{demand.DemandId}:{demand.DueDate:yyyyMMdd}:L{lead}",
                    lead == 0 ? "Builder demand due today" : $"Builder demand due in {Days(lead)}",
                    $"{demand.PropertyName}: {demand.Milestone} {Money(demand.Outstanding)} due {Date(demand.DueDate)}.",
                    route, demand.DueDate, FireAt(fireDate, settings.FireAtLocal, timeZone), demand.DemandId));
            }
        }

        foreach (var bill in sources.PropertyBills)
        {
            var route = $"assets/property/{bill.PropertyId}";
            foreach (var lead in settings.PropertyBillLeadDays.Distinct())
            {
                var fireDate = bill.DueDate.AddDays(-lead);
                if (fireDate < today || fireDate > horizonEnd) continue;
                planned.Add(new PlannedReminder(
                    NotificationKind.PropertyBillDue,
                    $"propbill:{bill.BillId}:{bill.DueDate:yyyyMMdd}:L{lead}",
                    lead == 0 ? "Property bill due today" : $"Property bill due in {Days(lead)}",
                    $"{bill.Description}: {Money(bill.Amount)} due {Date(bill.DueDate)}.",
                    route, bill.DueDate, FireAt(fireDate, settings.FireAtLocal, timeZone), bill.BillId));
            }
        }

        foreach (var instalment in sources.Instalments)
        {
            var route = $"loans/{instalment.LoanId}";
            foreach (var lead in settings.EmiLeadDays.Distinct())
            {
                var fireDate = instalment.DueDate.AddDays(-lead);
                if (fireDate < today || fireDate > horizonEnd) continue;
                planned.Add(new PlannedReminder(
                    NotificationKind.EmiDue,
                    $"emi:{instalment.LoanId}:{instalment.DueDate:yyyyMMdd}:L{lead}",
                    lead == 0 ? $"{instalment.Label} due today" : $"{instalment.Label} due in {Days(lead)}",
                    $"{instalment.LoanName}: {Money(instalment.Amount)} due {Date(instalment.DueDate)}.",
                    route, instalment.DueDate,
                    FireAt(fireDate, settings.FireAtLocal, timeZone), instalment.LoanId));
            }

            // The switch from pre-EMI to EMI is announced up to a week ahead; a loan
            // with no EMI start has nothing to announce.
            if (instalment.EmiStart is { } start &&
                instalment.FirstEmi is { } first &&
                start >= today && start <= horizonEnd)
            {
                // The one-week-ahead fire date is clamped to today, while the window test above
                // checks the start date itself. Start 20 Mar fires 13 Mar; start 5 Mar with today
                // 1 Mar fires 1 Mar.
                planned.Add(new PlannedReminder(
                    NotificationKind.EmiSwitch,
                    $"emiswitch:{instalment.LoanId}:{start:yyyyMMdd}",
                    "Pre-EMI ends, EMI starts",
                    $"{instalment.LoanName}: the first EMI of {Money(first)} is due {Date(start)}.",
                    route, start,
                    FireAt(start.AddDays(-7) < today ? today : start.AddDays(-7), settings.FireAtLocal, timeZone),
                    instalment.LoanId));
            }
        }

        // A null vest collection is treated as empty.
        foreach (var vest in sources.Vests ?? [])
        {
            var route = $"investments?vest={vest.VestId}";
            // Formats with up to four decimals and drops trailing zeros, so 12.50 becomes "12.5"
            // and 10 becomes "10".
            var units = vest.Units.ToString("0.####", CultureInfo.InvariantCulture);

            foreach (var lead in settings.VestLeadDays.Distinct())
            {
                var fireDate = vest.VestDate.AddDays(-lead);
                if (fireDate < today || fireDate > horizonEnd) continue;
                planned.Add(new PlannedReminder(
                    NotificationKind.VestDue,
                    $"vest:{vest.VestId}:{vest.VestDate:yyyyMMdd}:L{lead}",
                    lead == 0 ? "RSU vest today" : $"RSU vest in {Days(lead)}",
                    $"{vest.Label}: {units} units vest {Date(vest.VestDate)}. Execute it with the cost and the shares sold for tax.",
                    route, vest.VestDate,
                    FireAt(fireDate, settings.FireAtLocal, timeZone), vest.VestId));
            }

            // The day after the vest, the tranche is still waiting on its cost and its tax.
            if (vest.VestDate.AddDays(1) is { } overdue && settings.OverdueReminders &&
                overdue >= today && overdue <= horizonEnd)
            {
                // This key has no lead suffix, and the due date stays the vest date even though
                // the reminder fires the day after.
                planned.Add(new PlannedReminder(
                    NotificationKind.VestDue,
                    $"vestwait:{vest.VestId}:{vest.VestDate:yyyyMMdd}",
                    "RSU vest to execute",
                    $"{vest.Label}: {units} units vested {Date(vest.VestDate)}. Enter the cost and the shares sold for tax.",
                    route, vest.VestDate, FireAt(overdue, settings.FireAtLocal, timeZone), vest.VestId));
            }
        }

        // Only active policies get reminders.
        foreach (var policy in sources.Policies)
        {
            // Any status other than Active skips every reminder for the policy, including the
            // review notice.
            if (policy.Status != PolicyStatus.Active) continue;

            var route = $"insurance/{policy.Id}";
            var name = PolicyName(policy);

            // Attention is not about a date and has none to give; it fires once.
            if (policy.NeedsReview)
            {
                // The key carries no date, so every run that still sees NeedsReview repeats the
                // same key, and it is dated today for both due and fire.
                AddPlanned(NotificationKind.NeedsReview, $"review:{policy.Id}", "Policy needs a look",
                    $"{name}: some details could not be read with confidence. Check them.", today, today);
            }

            if (policy.NextPremiumDueDate is { } due)
            {
                // Formatted once and shared by the premium and overdue bodies below.
                var amount = Money(policy.PremiumAmount);
                foreach (var lead in settings.PremiumLeadDays.Distinct())
                {
                    AddPlanned(
                        NotificationKind.PremiumDue,
                        $"premium:{policy.Id}:{due:yyyyMMdd}:L{lead}",
                        lead == 0 ? "Premium due today" : $"Premium due in {Days(lead)}",
                        $"{name}: {amount} due {Date(due)}.",
                        due, due.AddDays(-lead));
                }

                if (settings.OverdueReminders)
                {
                    var graceEnds = due.AddDays(policy.GracePeriodDays);
                    // Worked example: grace 30 with a premium due 1 Mar gives offsets 1, 7 and 27,
                    // which fire on 2 Mar, 8 Mar and 28 Mar, each keyed with a D prefix.
                    foreach (var lead in OverdueOffsets(policy.GracePeriodDays))
                    {
                        AddPlanned(
                            NotificationKind.PremiumOverdue,
                            $"overdue:{policy.Id}:{due:yyyyMMdd}:D{lead}",
                            "Premium overdue",
                            $"{name}: {amount} was due {Date(due)}. Grace period ends {Date(graceEnds)}.",
                            due, due.AddDays(lead));
                    }
                }
            }

            // Renewal reminders need both a renewable category and an end date.
            if (policy.Category.IsRenewable() && policy.EndDate is { } end)
            {
                foreach (var lead in settings.RenewalLeadDays.Distinct())
                {
                    AddPlanned(
                        NotificationKind.PolicyRenewal,
                        $"renewal:{policy.Id}:{end:yyyyMMdd}:L{lead}",
                        lead == 0 ? "Policy expires today" : $"Renewal due in {Days(lead)}",
                        $"{name}: cover ends {Date(end)}. Renew to stay covered.",
                        end, end.AddDays(-lead));
                }
            }

            if (policy.Category.HasMaturity() && policy.MaturityDate is { } maturity)
            {
                foreach (var lead in settings.MaturityLeadDays.Distinct())
                {
                    AddPlanned(
                        NotificationKind.Maturity,
                        $"maturity:{policy.Id}:{maturity:yyyyMMdd}:L{lead}",
                        lead == 0 ? "Policy matures today" : $"Maturity in {Days(lead)}",
                        $"{name} matures {Date(maturity)}.",
                        maturity, maturity.AddDays(-lead));
                }
            }

            // Survival benefits are dated too, and get reminders of their own.
            if (policy.Category.HasMaturity())
            {
                // Each stored benefit is expanded across every survival lead day. When a benefit
                // has no amount, the body leaves the amount out.
                foreach (var benefit in SurvivalBenefits(policy))
                {
                    foreach (var lead in settings.SurvivalLeadDays.Distinct())
                    {
                        AddPlanned(
                            NotificationKind.SurvivalBenefit,
                            $"survival:{policy.Id}:{benefit.Date:yyyyMMdd}:L{lead}",
                            lead == 0 ? "Survival benefit due today" : $"Survival benefit in {Days(lead)}",
                            $"{name}: {(benefit.Amount is { } amount ? Money(amount) + " " : "")}payable {Date(benefit.Date)}.",
                            benefit.Date, benefit.Date.AddDays(-lead));
                    }
                }
            }

            // Adds a reminder for this policy if its fire date falls inside the horizon.
            void AddPlanned(
                NotificationKind kind, string key, string title, string body,
                DateOnly dueDate, DateOnly fireDate)
            {
                // This local function shares today, horizonEnd, planned, route and the current
                // policy with the enclosing loop, and applies the same inclusive window as the
                // other sources.
                if (fireDate < today || fireDate > horizonEnd) return;
                planned.Add(new PlannedReminder(
                    kind, key, title, body, route,
                    dueDate, FireAt(fireDate, settings.FireAtLocal, timeZone),
                    policy.Id));
            }
        }

        return planned;
    }

    /// <summary>
    /// Days after the due date on which an overdue premium is raised: day 1, day 7
    /// when the grace period is longer than a week, and three days before the grace
    /// period ends when it is longer than three days.
    /// </summary>
    private static IEnumerable<int> OverdueOffsets(int graceDays)
    {
        // SortedSet removes duplicates and keeps ascending order. Grace 10 gives {1, 7}, because
        // 10 - 3 is also 7. Grace 4 gives {1}, because 4 - 3 is 1. Grace 3 or less, zero included,
        // leaves only day 1.
        var offsets = new SortedSet<int> { 1 };
        if (graceDays > 7) offsets.Add(7);
        if (graceDays > 3) offsets.Add(graceDays - 3);
        return offsets;
    }

    /// <summary>
    /// A survival benefit as stored in the policy's JSON.
    /// </summary>
    private sealed record SurvivalBenefitDraftLite(DateOnly Date, decimal? Amount);

    private static IEnumerable<SurvivalBenefitDraftLite> SurvivalBenefits(InsurancePolicy policy)
    {
        // Missing or blank JSON yields no benefits and skips parsing.
        if (string.IsNullOrWhiteSpace(policy.SurvivalBenefitsJson))
        {
            yield break;
        }

        List<SurvivalBenefitDraftLite>? list = null;
        try
        {
            // Property names match case-insensitively, so "date" and "Date" both fill the Date
            // field.
            list = JsonSerializer.Deserialize<List<SurvivalBenefitDraftLite>>(
                policy.SurvivalBenefitsJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            // A string that does not parse yields no reminders.
        }

        // JSON of "null" or a parse failure leaves list null, and both yield nothing.
        foreach (var item in list ?? [])
        {
            yield return item;
        }
    }

    /// <summary>
    /// A domain date at the configured local time of day, expressed as an instant in
    /// the given zone.
    /// </summary>
    private static DateTimeOffset FireAt(DateOnly date, TimeOnly time, TimeZoneInfo tz)
    {
        // Unspecified kind makes the supplied zone, not the machine's local zone, interpret the
        // wall-clock time.
        var local = date.ToDateTime(time, DateTimeKind.Unspecified);

        // A time that does not exist (DST forward transition) resolves an hour later.
        if (tz.IsInvalidTime(local))
        {
            // In a zone that jumps from 02:00 to 03:00, a configured 02:30 becomes 03:30.
            local = local.AddHours(1);
        }

        // For an ambiguous fall-back time, GetUtcOffset assumes standard time, so the later of the
        // two instants is chosen.
        return new DateTimeOffset(local, tz.GetUtcOffset(local)).ToUniversalTime();
    }

    /// <summary>The platform scheduler needs an exact instant; this is the same rule.</summary>
    internal static DateTimeOffset FireAtUtc(DateOnly date, TimeOnly time, TimeZoneInfo tz) =>
        FireAt(date, time, tz);

    private static string PolicyName(InsurancePolicy policy)
    {
        // A null Institution or an empty display name leaves just the plan name.
        var insurer = policy.Institution?.DisplayName;
        return string.IsNullOrEmpty(insurer) ? policy.PlanName : $"{insurer} {policy.PlanName}";
    }

    /// <summary>
    /// Only 1 takes the singular; lead 0 never reaches here because callers write "today" instead.
    /// </summary>
    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";

    /// <summary>
    /// Invariant culture gives the same text on every device, for example "5 Mar 2025".
    /// </summary>
    private static string Date(DateOnly d) => d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to whole rupees and uses Indian digit grouping, so 1234567.4 becomes "₹12,34,567".
    /// </summary>
    private static string Money(decimal amount) =>
        $"₹{amount.ToString("#,##0", new CultureInfo("en-IN"))}";
}
