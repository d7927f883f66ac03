namespace TeldaRex.Application.Notifications;

/// <summary>
/// Which reminders can live on the device while TeldaRex is closed.
///
/// Platforms cap the number of <i>pending</i> local notifications per app, and
/// these occupy a slot until they fire, so any request past the cap is rejected.
///
/// So the window holds the <i>nearest</i> reminders and leaves the rest until the
/// app runs and re-plans.
///
/// Pure: <c>now</c> is injected, so a fixture can plan edge dates that are already
/// in what is now the past.
/// </summary>
public static class NotificationWindow
{
    /// <summary>The nearest <paramref name="max"/> reminders that are still in the future, nearest first.</summary>
    public static IReadOnlyList<(ScheduledNotification Item, TimeSpan In)> Nearest(
        IEnumerable<ScheduledNotification> items, DateTimeOffset now, int max)
    {
        // Past or present reminders are dropped, ties on the same instant are ordered by Id so the
        // pick is stable, a negative max takes nothing, and the delay is at least one second, so
        // an instant half a second away gives 1s.
        return items
            .Where(i => i.FireAtUtc > now)
            .OrderBy(i => i.FireAtUtc)
            .ThenBy(i => i.Id)
            .Take(Math.Max(0, max))
            .Select(i => (i, TimeSpan.FromSeconds(Math.Max(1, (i.FireAtUtc - now).TotalSeconds))))
            .ToList();
    }
}
