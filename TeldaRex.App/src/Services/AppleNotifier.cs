using Foundation;
using UIKit;
using UserNotifications;
using TeldaRex.Application.Notifications;

namespace TeldaRex.App.Services;

/// <summary>Hands the notifications the app has decided on to the operating system, so that they arrive while the app
/// is closed. Requests carry a prefix, so rescheduling replaces only the app's own, and at most
/// <see cref="MaxPending"/> are scheduled, since iOS keeps only a limited number pending per app.</summary>
public sealed class AppleNotifier : IPlatformNotifier
{
    private const string RouteKey = "route";
    /// <summary>
    /// Keeps the scheduled count under the pending limit iOS sets per app.
    /// </summary>
    public const int MaxPending = 60;
    /// <summary>
    /// Every identifier carries this prefix, so removing pending requests never touches any that
    /// lack it.
    /// </summary>
    private const string Prefix = "ww-";

    private readonly PendingNavigation _navigation;

    public AppleNotifier(PendingNavigation navigation)
    {
        _navigation = navigation;

        // A delegate is a property rather than an event, so this is the only place it is set.
        UNUserNotificationCenter.Current.Delegate = new Handler(navigation);
    }

    public bool IsSupported => true;

    public async Task<bool> EnsurePermissionAsync(CancellationToken ct = default)
    {
        const UNAuthorizationOptions options = UNAuthorizationOptions.Alert | UNAuthorizationOptions.Sound |
            UNAuthorizationOptions.Badge;
        // Only whether permission was granted is returned; any error from the request is dropped.
        var (granted, _) = await UNUserNotificationCenter.Current.RequestAuthorizationAsync(options);
        return granted;
    }

    public async Task RescheduleAsync(IReadOnlyList<ScheduledNotification> items, CancellationToken ct = default)
    {
        var center = UNUserNotificationCenter.Current;
        // Clears every pending request of the app's before adding the new set, so items no longer
        // in the list stop arriving.
        var stale = (await center.GetPendingNotificationRequestsAsync())
            .Select(r => r.Identifier).Where(id => id.StartsWith(Prefix, StringComparison.Ordinal)).ToArray();
        if (stale.Length > 0)
        {
            center.RemovePendingNotificationRequests(stale);
        }

        var now = DateTimeOffset.UtcNow;

        // Only the nearest MaxPending items are scheduled, each after the delay until it is due.
        foreach (var (item, due) in NotificationWindow.Nearest(items, now, MaxPending))
        {
            ct.ThrowIfCancellationRequested();
            // The identifier comes from the item's id, so scheduling the same item twice replaces
            // its earlier request.
            await center.AddNotificationRequestAsync(UNNotificationRequest.FromIdentifier(
                Prefix + item.Id.ToString("N"), Content(item),
                UNTimeIntervalNotificationTrigger.CreateTrigger(due.TotalSeconds, repeats: false)));
        }
    }

    public Task ShowNowAsync(ScheduledNotification item, CancellationToken ct = default) =>
        UNUserNotificationCenter.Current.AddNotificationRequestAsync(UNNotificationRequest.FromIdentifier(
            Prefix + item.Id.ToString("N"), Content(item),
            UNTimeIntervalNotificationTrigger.CreateTrigger(timeInterval: 1, repeats: false)));

    /// <summary>Carries the route in the request's user info, so that an opened alert can say where to go.</summary>
    private static UNMutableNotificationContent Content(ScheduledNotification item) => new()
    {
        Title = item.Title,
        Body = item.Body,
        Sound = UNNotificationSound.Default,
        UserInfo = NSDictionary.FromObjectAndKey(new NSString(item.Route), new NSString(RouteKey)),
    };

    /// <summary>Shows alerts while the app is in the foreground, and passes the route of an opened alert on to the
    /// pending navigation.</summary>
    internal sealed class Handler(PendingNavigation navigation) : UNUserNotificationCenterDelegate
    {
        public override void WillPresentNotification(UNUserNotificationCenter center, UNNotification notification,
            Action<UNNotificationPresentationOptions> completionHandler) =>
            completionHandler(UNNotificationPresentationOptions.Banner |
                              UNNotificationPresentationOptions.Sound);

        public override void DidReceiveNotificationResponse(UNUserNotificationCenter center,
            UNNotificationResponse response, Action completionHandler)
        {
            // An alert with no route in its user info opens the app without navigating.
            if (response.Notification.Request.Content.UserInfo?[RouteKey] is NSString route)
            {
                navigation.Set(route.ToString());
            }

            // The system expects the completion handler to be called on every path.
            completionHandler();
        }
    }
}
