namespace TeldaRex.Application.Notifications;

/// <summary>The settings every installation uses: the rule defaults, identical for everyone.</summary>
public sealed class DefaultReminderSettingsProvider : IReminderSettingsProvider
{
    /// <summary>
    /// Always hands back the one shared default, so every caller sees the same values.
    /// </summary>
    public ReminderSettings Current => ReminderSettings.Default;
}
