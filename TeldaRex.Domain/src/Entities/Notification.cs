using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// One row in the bell inbox. Durable rather than sent-and-forgotten, so the unread
/// count survives even when the system notification is missed.
/// </summary>
public class Notification : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Scoped to the household, not to a single member.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public NotificationKind Kind { get; set; }
    public required string Title { get; set; }
    public required string Body { get; set; }

    /// <summary>Page to open on tap, as a relative path.</summary>
    public required string Route { get; set; }

    /// <summary>The date the thing is due, as the user thinks of it; distinct from when the notice fires.</summary>
    public DateOnly DueDate { get; set; }
    /// <summary>
    /// When the alert is due to go out; DueDate is what the user sees.
    /// </summary>
    public DateTimeOffset FireAtUtc { get; set; }
    /// <summary>
    /// With DeliveredUtc and ReadUtc, drives the unread count.
    /// </summary>
    public NotificationStatus Status { get; set; }
    /// <summary>The row this alert is about; null for an alert that is not tied to one.</summary>
    public Guid? SourceId { get; set; }

    /// <summary>Kind + source + due date: re-running the scheduler must update, never duplicate.</summary>
    public required string DedupKey { get; set; }

    /// <summary>
    /// Null until the system notification is shown; ReadUtc stays null until the user opens it.
    /// </summary>
    public DateTimeOffset? DeliveredUtc { get; set; }
    public DateTimeOffset? ReadUtc { get; set; }
}
