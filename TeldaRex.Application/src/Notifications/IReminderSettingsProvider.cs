namespace TeldaRex.Application.Notifications;

/// <summary>A resolved view of the notifications prefs object (the single stored source of truth).</summary>
public interface IReminderSettingsProvider
{
    /// <summary>Synchronous: the push ingest handler reads this without an await seam.</summary>
    ReminderSettings Current { get; }

}
