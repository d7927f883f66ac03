/*
 * Record carrying one notification's text, route, due date, fire time and status, with two flags
 * derived from the status.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Notifications;

public sealed record NotificationDto(
    Guid Id,
    NotificationKind Kind,
    string Title,
    string? Body,
    string? Route,
    DateOnly DueDate,
    DateTimeOffset FireAtUtc,
    NotificationStatus Status,
    Guid? SourceId)
{
    /// <summary>
    /// Only Delivered counts as unread and only Pending as upcoming; any other status sets neither
    /// flag.
    /// </summary>
    public bool IsUnread => Status == NotificationStatus.Delivered;
    public bool IsUpcoming => Status == NotificationStatus.Pending;
}
