/*
 * A no-op implementation of the reminder replan signal.
 */
namespace TeldaRex.Application.Notifications;

/// <summary>Discards every nudge.</summary>
public sealed class NullReminderReplanSignal : IReminderReplanSignal
{
    /// <summary>
    /// The empty body means calling it has no effect.
    /// </summary>
    public void NotifyChanged() { }
}
