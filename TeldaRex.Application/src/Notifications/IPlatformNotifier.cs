namespace TeldaRex.Application.Notifications;

/// <summary>Android posts through its BOUND NotificationChannels; everywhere else (the Linux life-cycle host, the tests) is the silent no-op.</summary>
public interface IPlatformNotifier
{
    /// <summary>False off-Android — saying "enabled" while nothing fires would be a worse lie than the recorded failures.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Returns whether the user granted permission. Off-Android it is expected to report no support
    /// rather than throw.
    /// </summary>
    Task<bool> EnsurePermissionAsync(CancellationToken ct = default);
    /// <summary>
    /// Replaces the OS-level schedule with the items given.
    /// </summary>
    Task RescheduleAsync(IReadOnlyList<ScheduledNotification> items, CancellationToken ct = default);
    Task ShowNowAsync(ScheduledNotification item, CancellationToken ct = default);
}
