/*
 * Shows the household's notifications in New, Upcoming and Earlier groups, and reloads the list
 * each time the reminder scheduler raises Changed. The page subscribes during initialisation and
 * unsubscribes in Dispose. Opening an item marks it read if needed, then navigates to its route.
 * Marking all read reloads the list and then calls the scheduler's NotifyChanged.
 */
using TeldaRex.Application.Notifications;
using TeldaRex.App.Components.Shared;
using TeldaRex.App.Services;
using Microsoft.AspNetCore.Components;

namespace TeldaRex.App.Components.Pages;

[Route("/notifications")]
public partial class Notifications : IDisposable
{
    [Inject] private IAppPlatform Device { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private ReminderScheduler Scheduler { get; set; } = null!;
    [Inject] private IPlatformNotifier Platform { get; set; } = null!;
    [Inject] private INotificationService NotificationSvc { get; set; } = null!;

    IReadOnlyList<NotificationDto>? _rows;

    static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    bool IsElevatedHint => Device.NotificationsBlockedByElevation;

    protected override async Task OnInitializedAsync()
    {
        Scheduler.Changed += OnChanged;
        await LoadAsync();
    }

    private async Task LoadAsync()
        => _rows = await NotificationSvc.ListAsync(Session.HouseholdId);

    /// <summary>
    /// Changed may be raised off the renderer's thread, so the reload and re-render run through
    /// InvokeAsync; the returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(async () =>
    {
        await LoadAsync();
        StateHasChanged();
    });

    // New first, then Upcoming, then Earlier.
    IEnumerable<(string Heading, List<NotificationDto> Items)> Groups
    {
        get
        {
            // Until the first load finishes, _rows is null and all three groups come out empty.
            var rows = _rows ?? [];
            yield return ("New", rows.Where(r => r.IsUnread).ToList());
            yield return ("Upcoming", rows.Where(r => r.IsUpcoming).ToList());
            yield return ("Earlier", rows.Where(r => r.Status == TeldaRex.Domain.Enums.NotificationStatus.Delivered).ToList());
        }
    }

    /// <summary>
    /// Stays empty until loaded; with zero unread and three upcoming rows it reads "3 coming up",
    /// and with neither it reads "All caught up".
    /// </summary>
    private string Subtitle => _rows == null
        ? ""
        : _rows.Count(r => r.IsUnread) switch
        {
            0 => _rows.Any(r => r.IsUpcoming) ? $"{_rows.Count(r => r.IsUpcoming)} coming up" : "All caught up",
            1 => "1 new",
            var n => $"{n} new",
        };

    private async Task OpenAsync(NotificationDto n)
    {
        if (n.IsUnread) await NotificationSvc.MarkReadAsync(Session.HouseholdId, n.Id);
        Nav.NavigateTo(n.Route);
    }

    private async Task MarkAllReadAsync()
    {
        await NotificationSvc.MarkAllReadAsync(Session.HouseholdId);
        await LoadAsync();
        Scheduler.NotifyChanged();
    }

    /// <summary>
    /// Unlisted kinds fall through to the blue tile class.
    /// </summary>
    private static string Tile(TeldaRex.Domain.Enums.NotificationKind k) => k switch
    {
        TeldaRex.Domain.Enums.NotificationKind.PremiumDue => "tile--red",
        TeldaRex.Domain.Enums.NotificationKind.PremiumOverdue
            or TeldaRex.Domain.Enums.NotificationKind.Test => "tile--gold",
        TeldaRex.Domain.Enums.NotificationKind.EmiDue
            or TeldaRex.Domain.Enums.NotificationKind.EmiSwitch => "tile--green",
        _ => "tile--blue",
    };

    private static string When(NotificationDto n)
    {
        // The comparison uses local calendar days, not elapsed hours: a fire time two local days
        // ahead gives diff 2, "in 2 days"; anything beyond 30 days either way shows the date.
        var d = DateOnly.FromDateTime(n.FireAtUtc.ToLocalTime().DateTime);
        var diff = d.DayNumber - Today.DayNumber;
        return diff switch
        {
            0 => "today",
            1 => "tomorrow",
            -1 => "yesterday",
            > 1 and <= 30 => $"in {diff} days",
            < 0 and >= -30 => $"{-diff} days ago",
            _ => n.FireAtUtc.ToLocalTime().ToString("d MMM yyyy"),
        };
    }

    /// <summary>
    /// Removing the handler stops the scheduler from calling into a disposed page.
    /// </summary>
    public void Dispose() => Scheduler.Changed -= OnChanged;
}
