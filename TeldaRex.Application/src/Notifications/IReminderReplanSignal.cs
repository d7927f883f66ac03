namespace TeldaRex.Application.Notifications;

/// <summary>A replan signal with no core caller to satisfy it would be dead ceremony.</summary>
public interface IReminderReplanSignal
{
    /// <summary>
    /// Synchronous and returns nothing, so callers only signal a change and never wait for the
    /// replan.
    /// </summary>
    void NotifyChanged();
}
