namespace TeldaRex.Application.Notifications;

/// <summary>
/// The notifier where the OS keeps no clock for the app: it reports itself unsupported,
/// is never granted permission, and schedules and shows nothing.
/// </summary>
public sealed class NullPlatformNotifier : IPlatformNotifier
{
    /// <summary>
    /// Callers can test this flag and skip the permission and scheduling steps.
    /// </summary>
    public bool IsSupported => false;

    /// <summary>
    /// Permission is always refused, so no flow should wait on it being granted.
    /// </summary>
    public Task<bool> EnsurePermissionAsync(CancellationToken ct = default) => Task.FromResult(false);

    public Task RescheduleAsync(IReadOnlyList<ScheduledNotification> items, CancellationToken ct = default) => Task.CompletedTask;

    public Task ShowNowAsync(ScheduledNotification item, CancellationToken ct = default) => Task.CompletedTask;
}
