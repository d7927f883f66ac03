/*
 * Keeps a household's stored reminder notifications in step with its active insurance policies,
 * open builder demands, pending property and loan bills, upcoming EMI starts and scheduled share
 * vests. ReplanAsync gathers these sources and passes them to ReminderPlanner with the current
 * reminder settings and the local date. It then matches the planned reminders to stored rows by
 * dedup key, updating, inserting or deleting rows and marking due ones as upcoming, and saves
 * before it pushes anything to the device notifier. The remaining methods list rows, count
 * upcoming ones and move rows from upcoming to read or to dismissed.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Notifications;

public sealed class NotificationService : INotificationService
{
    private readonly ITeldaRexDbContext db;
    private readonly IPlatformNotifier platform;
    private readonly IReminderSettingsProvider settings;
    /// <summary>
    /// Supplies the UTC instant used for fire-time checks and read stamps; local calendar dates
    /// come from converting it with the machine's local time zone.
    /// </summary>
    private readonly TimeProvider clock;

    public NotificationService(
        ITeldaRexDbContext db,
        IPlatformNotifier platform,
        IReminderSettingsProvider settings,
        TimeProvider clock)
    {
        this.db = db;
        this.platform = platform;
        this.settings = settings;
        this.clock = clock;
    }

    /// <summary>
    /// With toPlatform false, only the database is updated and the device is left alone.
    /// </summary>
    public async Task ReplanAsync(Guid householdId, bool toPlatform = true, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // Today is the local calendar date of now, so 23:30 UTC can already fall on the next day
        // in a zone ahead of UTC. The planner and the loan projection both use this date.
        var today = DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime);

        var policies = await db.InsurancePolicies.Include(p => p.Institution)
            .Where(p => p.HouseholdId == householdId && p.Status == PolicyStatus.Active)
            .ToListAsync(ct);
        var demands = await db.BuilderDemands.Include(d => d.Property).Include(d => d.Milestone).Include(d => d.Funding)
            .Where(d => d.HouseholdId == householdId && (d.Status == DemandStatus.Open || d.Status == DemandStatus.PartlyPaid))
            .ToListAsync(ct);
        // Bills here are those tied to a property and loanBills those tied to a loan, so a row
        // carrying both ids would appear in both lists.
        var bills = await db.ScheduledTransactions
            .Where(s => s.HouseholdId == householdId && s.PropertyId != null && s.Status == ScheduledTransactionStatus.Pending)
            .ToListAsync(ct);
        var loanBills = await db.ScheduledTransactions
            .Where(s => s.HouseholdId == householdId && s.LoanId != null && s.Status == ScheduledTransactionStatus.Pending)
            .ToListAsync(ct);
        var loans = await db.Loans.Where(l => l.HouseholdId == householdId)
            .Select(l => new { l.Id, l.Name, l.Repayment, l.EmiStartDate }).ToListAsync(ct);
        var instalments = new List<InstalmentReminderSource>();
        foreach (var bill in loanBills)
        {
            // The lookup is in memory against this household's loans; a bill whose loan is not
            // found is skipped.
            var loan = loans.FirstOrDefault(l => l.Id == bill.LoanId);
            if (loan is not null)
            {
                // The label is chosen by a case-insensitive suffix on the description, and
                // Math.Abs turns negative outgoing amounts into positive reminder amounts.
                var isPreEmi = bill.Description.EndsWith("Pre-EMI", StringComparison.OrdinalIgnoreCase);
                instalments.Add(new InstalmentReminderSource(loan.Id, loan.Name, isPreEmi ? "Pre-EMI" : "EMI",
                    bill.DueDate, Math.Abs(bill.Amount), null, null));
            }
        }

        foreach (var loan in await LoanSwitchesAsync(householdId, today, ct))
        {
            instalments.Add(loan);
        }

        // Vests from a week back are still planned while they stay Scheduled, so on the 10th a
        // vest dated the 3rd or later is included.
        var vestFrom = today.AddDays(-7);
        var vests = await db.GrantVests.Include(v => v.Grant).Where(v => v.HouseholdId == householdId
            && v.Status == VestStatus.Scheduled && v.VestDate >= vestFrom && v.Grant.Status == GrantStatus.Active)
            .ToListAsync(ct);

        // A demand's amount is what is still unpaid: a total of 500000 with fundings of 200000 and
        // 100000 gives 200000. A vest is labelled "Company (SYM)" when a company name is set and
        // by its symbol otherwise.
        var plannedReminders = ReminderPlanner.Plan(new ReminderSources(
            policies,
            demands.Select(d => new DemandReminderSource(d.Id, d.PropertyId,
                d.Property?.Name ?? "Property", d.Milestone?.Name ?? "Builder demand", d.DueDate,
                d.Total - d.Funding.Sum(f => f.Amount))).ToList(),
            bills.Select(b => new BillReminderSource(b.Id, b.PropertyId!.Value, b.Description, b.DueDate,
                Math.Abs(b.Amount))).ToList(),
            instalments,
            vests.Select(v => new VestReminderSource(v.Id, v.GrantId,
                v.Grant.CompanyName is { Length: > 0 } c ? $"{c} ({v.Grant.Symbol})" : v.Grant.Symbol,
                v.VestDate, v.Units)).ToList()),
            settings.Current,
            today,
            TimeZoneInfo.Local);

        // When several planned reminders share a dedup key, the first one wins.
        var planned = plannedReminders.GroupBy(r => r.DedupKey).Select(g => g.First())
            .ToDictionary(r => r.DedupKey);

        // All statuses are loaded, dismissed rows included, so a dismissed key is found below and
        // never recreated.
        var existing = await db.Notifications.Where(n => n.HouseholdId == householdId).ToListAsync(ct);
        var rows = existing.ToDictionary(n => n.DedupKey);
        var toSchedule = new List<ScheduledNotification>();

        foreach (var (key, reminder) in planned)
        {
            if (rows.TryGetValue(key, out var row))
            {
                // A dismissed row is not refreshed, and because the removal pass below only
                // deletes scheduled rows, dismissing suppresses that key for as long as the row
                // exists.
                if (row.Status == NotificationStatus.Dismissed)
                    continue;
                row.Title = reminder.Title;
                row.Body = reminder.Body;
                row.Route = reminder.Route;
                row.DueDate = reminder.DueDate;
                // Only rows not yet upcoming move to the new fire time; upcoming or read rows
                // keep the time they were shown at.
                if (row.Status == NotificationStatus.Pending)
                    row.FireAtUtc = reminder.FireAtUtc;
                continue;
            }

            var created = new Notification
            {
                HouseholdId = householdId,
                Kind = reminder.Kind,
                Title = reminder.Title,
                Body = reminder.Body,
                Route = reminder.Route,
                DueDate = reminder.DueDate,
                FireAtUtc = reminder.FireAtUtc,
                Status = NotificationStatus.Pending,
                SourceId = reminder.SourceId,
                DedupKey = key,
            };
            db.Notifications.Add(created);
            rows[key] = created;
            // A new reminder whose fire time has already passed is queued to be shown at once; the
            // pass below marks it upcoming.
            if (reminder.FireAtUtc <= now)
                toSchedule.Add(ToScheduled(created));
        }

        // Only still-scheduled rows that are no longer planned are deleted; upcoming, read and
        // dismissed rows stay as history even when their source is gone.
        foreach (var row in existing)
        {
            if (row.Status == NotificationStatus.Pending && !planned.ContainsKey(row.DedupKey))
            {
                db.Notifications.Remove(row);
                // Dropping the key here keeps the deleted row out of the upcoming pass and the
                // device list.
                rows.Remove(row.DedupKey);
            }
        }

        // This runs after the inserts and removals, so new rows that are already due are marked
        // upcoming in the same save.
        foreach (var row in rows.Values)
        {
            // With a fire time of 09:00 and now at 09:05, the row becomes upcoming with
            // DeliveredUtc 09:05. Older scheduled rows that fell due since the last run are marked
            // here too, but only newly created rows are shown on the device.
            if (row.Status == NotificationStatus.Pending && row.FireAtUtc <= now)
            {
                row.Status = NotificationStatus.Delivered;
                row.DeliveredUtc = now;
            }
        }

        // If saving fails, the method returns before touching the device, so nothing unsaved is
        // pushed.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            return;
        }

        if (!toPlatform || !platform.IsSupported)
            return;

        // Only rows still scheduled for the future, ordered by fire time; they replace whatever the
        // device had queued.
        var upcoming = rows.Values.Where(n => n.Status == NotificationStatus.Pending && n.FireAtUtc > now)
            .OrderBy(n => n.FireAtUtc)
            .Select(ToScheduled).ToList();
        // Permission is asked only when something would be sent. If it is refused, nothing is
        // rescheduled or shown. With nothing to send, the empty list still goes to
        // RescheduleAsync.
        if ((upcoming.Count > 0 || toSchedule.Count > 0) && !await platform.EnsurePermissionAsync(ct))
            return;

        await platform.RescheduleAsync(upcoming, ct);
        // Reminders created in this run that are already due are shown immediately, in planned
        // order.
        foreach (var note in toSchedule)
            await platform.ShowNowAsync(note, ct);
    }

    /// <summary>
    /// Finds loans that are repaid first as Pre-EMI and then as EMI and that have been disbursed.
    /// Each one's events are replayed, projecting 13 months ahead, to find the date the full EMI
    /// starts, and one EMI reminder is built per loan whose start is today or later.
    /// </summary>
    private async Task<List<InstalmentReminderSource>> LoanSwitchesAsync(
        Guid householdId, DateOnly today, CancellationToken ct)
    {
        var result = new List<InstalmentReminderSource>();
        var loans = await db.Loans
            .Where(l => l.HouseholdId == householdId
                && l.Repayment == RepaymentPolicy.PreEmiThenEmi
                && (l.Status == LoanStatus.PartiallyDisbursed || l.Status == LoanStatus.FullyDisbursed))
            .ToListAsync(ct);
        foreach (var loan in loans)
        {
            // Events are loaded with a separate query for each loan.
            var events = await db.LoanEvents.Where(e => e.LoanId == loan.Id).ToListAsync(ct);
            LoanSchedule schedule;
            try
            {
                schedule = LoanReplay.Run(loan.ToSpec(), events.Select(e => e.ToEvent()), projectTo: today.AddMonths(13));
            }
            catch (ArgumentOutOfRangeException)
            {
                // A loan whose replay throws ArgumentOutOfRangeException is skipped, so one bad
                // loan does not stop the others.
                continue;
            }

            if (schedule.EmiStart is not { } start || start < today)
            {
                continue;
            }

            // The first instalment is the period ending on the EMI start. When no such period
            // exists, the amount is 0 and the last argument is null.
            var period = schedule.Periods.FirstOrDefault(p => p.To == start);
            result.Add(new InstalmentReminderSource(loan.Id, loan.Name, "EMI", start,
                period?.Payment ?? 0m, start, period?.Payment));
        }

        return result;
    }

    public async Task<IReadOnlyList<NotificationDto>> ListAsync(Guid householdId, CancellationToken ct = default)
    {
        var rows = await db.Notifications
            .Where(n => n.HouseholdId == householdId && n.Status != NotificationStatus.Dismissed)
            .ToListAsync(ct);
        // Scheduled rows come first, soonest fire time first, followed by upcoming and read rows,
        // newest first. Scheduled rows for the 10th and 12th and upcoming ones for the 5th and 8th
        // list as 10th, 12th, 8th, 5th.
        return rows.OrderBy(n => n.Status != NotificationStatus.Pending ? 1 : 0)
            .ThenBy(n => n.Status != NotificationStatus.Pending ? -n.FireAtUtc.Ticks : n.FireAtUtc.Ticks)
            .Select(n => new NotificationDto(n.Id, n.Kind, n.Title, n.Body, n.Route,
                n.DueDate, n.FireAtUtc, n.Status, n.SourceId))
            .ToList();
    }

    /// <summary>
    /// Only upcoming rows count as unread; scheduled, read and dismissed rows are excluded.
    /// </summary>
    public Task<int> UnreadCountAsync(Guid householdId, CancellationToken ct = default) =>
        db.Notifications.CountAsync(n => n.HouseholdId == householdId && n.Status == NotificationStatus.Delivered, ct);

    public async Task MarkReadAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        // The household filter makes an id from another household behave like a missing one.
        var row = await db.Notifications.FirstOrDefaultAsync(n => n.Id == id && n.HouseholdId == householdId, ct);
        // Only upcoming rows become read; scheduled or dismissed ones are left as they are.
        if (row is null || row.Status != NotificationStatus.Delivered)
            return;
        row.Status = NotificationStatus.Read;
        row.ReadUtc = clock.GetUtcNow();
        await db.SaveChangesAsync(ct);
    }

    public async Task MarkAllReadAsync(Guid householdId, CancellationToken ct = default)
    {
        var rows = await db.Notifications.Where(n => n.HouseholdId == householdId && n.Status == NotificationStatus.Delivered)
            .ToListAsync(ct);
        // Every row gets the same read instant, and the save runs even when nothing matched.
        var now = clock.GetUtcNow();
        foreach (var row in rows)
        {
            row.Status = NotificationStatus.Read;
            row.ReadUtc = now;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task DismissAsync(Guid householdId, Guid id, CancellationToken ct = default)
    {
        var row = await db.Notifications.FirstOrDefaultAsync(n => n.Id == id && n.HouseholdId == householdId, ct);
        if (row is null)
            return;
        // Any status can be dismissed, and the row is kept so replanning will not recreate it.
        row.Status = NotificationStatus.Dismissed;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Goes straight to the device with a fresh id, routed to the notifications page. No row is
    /// stored and no permission is requested.
    /// </summary>
    public Task SendTestAsync(CancellationToken ct = default) =>
        platform.ShowNowAsync(new ScheduledNotification(Guid.NewGuid(), "TeldaRex", "Reminders are working on this device.",
            "notifications", clock.GetUtcNow()), ct);

    /// <summary>
    /// Device entries carry the row's Id, so each one maps back to its stored notification.
    /// </summary>
    private static ScheduledNotification ToScheduled(Notification n) =>
        new ScheduledNotification(n.Id, n.Title, n.Body, n.Route, n.FireAtUtc);
}
