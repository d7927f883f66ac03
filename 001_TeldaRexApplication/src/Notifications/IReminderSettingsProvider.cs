namespace TeldaRex.Application.Notifications;

/// <summary>A resolved view of the notifications prefs object (the single stored source of truth — notifications-goals.md §8.4).</summary>
public interface IReminderSettingsProvider
{
    /// <summary>Synchronous: the push ingest handler reads this without an await seam (notifications-goals.md §8.6).</summary>
    ReminderSettings Current { get; }

}
