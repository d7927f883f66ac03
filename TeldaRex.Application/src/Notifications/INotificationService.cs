using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Notifications;

/// <summary>
/// The user-facing reminder surface — the one place both local taps land and
/// server pushes arrive.
/// </summary>
public interface INotificationService
{
    /// <summary>Rebuilds the pending set; <paramref name="toPlatform"/>=false skips the OS push (push ingest says: the server already has it).</summary>
    Task ReplanAsync(Guid householdId, bool toPlatform = true, CancellationToken ct = default);

    /// <summary>
    /// Every call is scoped to the household it is given.
    /// </summary>
    Task<IReadOnlyList<NotificationDto>> ListAsync(Guid householdId, CancellationToken ct = default);
    Task<int> UnreadCountAsync(Guid householdId, CancellationToken ct = default);
    Task MarkReadAsync(Guid householdId, Guid id, CancellationToken ct = default);
    Task MarkAllReadAsync(Guid householdId, CancellationToken ct = default);
    /// <summary>
    /// Dismiss removes the item from the list, while MarkRead only clears the unread count.
    /// </summary>
    Task DismissAsync(Guid householdId, Guid id, CancellationToken ct = default);

    /// <summary>Available to any signed-in-to-the-server install, even one not itself the notification provider; a no-op-safe recorded failure when nobody enrolled a device yet.</summary>
    Task SendTestAsync(CancellationToken ct = default);
}
