using System.Text.Json;
using TeldaRex.Application.Notifications;

namespace TeldaRex.App.Services;

/// <summary>
/// Persists the <see cref="ReminderSettings"/> the user chose in the preferences store.
/// </summary>
public sealed class ReminderSettingsStore(ReminderScheduler scheduler) : IReminderSettingsProvider
{
    /// <summary>
    /// This key is shared through PreferenceStore's single store.
    /// </summary>
    private const string Key = "teldarex.reminders";

    private ReminderSettings? _cached;

    public ReminderSettings Current => _cached ??= Load();

    public void Save(ReminderSettings settings)
    {
        // The cache is updated before persisting, so Current reflects the change even if the write
        // fails.
        _cached = settings;
        PreferenceStore.Set(Key, JsonSerializer.Serialize(settings));

        // The schedule depends on these, so a change re-plans what is pending.
        scheduler.NotifyChanged();
    }

    private static ReminderSettings Load()
    {
        // A missing, empty, null-JSON or malformed value all yield ReminderSettings.Default.
        var raw = PreferenceStore.Get(Key, "");
        if (string.IsNullOrWhiteSpace(raw))
            return ReminderSettings.Default;

        try
        {
            return JsonSerializer.Deserialize<ReminderSettings>(raw) ?? ReminderSettings.Default;
        }
        catch (JsonException)
        {
            return ReminderSettings.Default;
        }
    }
}
