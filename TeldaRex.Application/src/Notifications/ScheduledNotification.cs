namespace TeldaRex.Application.Notifications;

/// <summary>
/// The slice of a reminder's shape handed to the platform notifier — a stable id,
/// denormalized title/body/route, and the absolute time it fires.
/// Platform-neutral: the notifier owns whatever identity it files alarms under.
/// </summary>
public sealed record ScheduledNotification(Guid Id, string Title, string Body, string Route, DateTimeOffset FireAtUtc);
