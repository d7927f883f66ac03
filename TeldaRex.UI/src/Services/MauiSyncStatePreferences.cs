/*
 * Stores the device's sync state as separate preference entries, each keyed by
 * AccountScope.PreferencePrefix, then "ww.sync.", then the property name. The key is rebuilt on
 * every access, so each prefix keeps its own values. Tags and the sync time are strings; the flags
 * default to false when never set.
 */
using TeldaRex.Application.Sync;

namespace TeldaRex.App.Services;

/// <summary>Device-local preferences behind <see cref="ISyncStatePreferences"/>,
/// holding the device's own sync state.</summary>
public sealed class MauiSyncStatePreferences : ISyncStatePreferences
{
    private static string Key(string name) => AccountScope.PreferencePrefix + "ww.sync." + name;
    /// <summary>
    /// An empty string and a missing entry both read back as null, because the default passed in is
    /// empty.
    /// </summary>
    private static string? Get(string name) =>
        PreferenceStore.Get<string>(Key(name), "") is { Length: > 0 } s ? s : null;
    private static void Set(string name, string? value)
    {
        var k = Key(name);
        // Null removes the entry instead of storing an empty string, which Get would read back as
        // null anyway.
        if (value is null) PreferenceStore.Remove(k);
        else PreferenceStore.Set<string>(k, value);
    }

    public string? LastRealCTag
    {
        get => Get(nameof(LastRealCTag));
        set => Set(nameof(LastRealCTag), value);
    }
    public string? LastDemoCTag
    {
        get => Get(nameof(LastDemoCTag));
        set => Set(nameof(LastDemoCTag), value);
    }
    public bool RealDirty
    {
        get => PreferenceStore.Get<bool>(Key(nameof(RealDirty)), false);
        set => PreferenceStore.Set<bool>(Key(nameof(RealDirty)), value);
    }
    public bool DemoDirty
    {
        get => PreferenceStore.Get<bool>(Key(nameof(DemoDirty)), false);
        set => PreferenceStore.Set<bool>(Key(nameof(DemoDirty)), value);
    }
    public bool RealOverwrite
    {
        get => PreferenceStore.Get<bool>(Key(nameof(RealOverwrite)), false);
        set => PreferenceStore.Set<bool>(Key(nameof(RealOverwrite)), value);
    }
    public DateTimeOffset? LastSyncedUtc
    {
        // A missing or unparsable entry yields null; the round-trip "O" format keeps the offset
        // and fractional seconds.
        get => DateTimeOffset.TryParse(Get(nameof(LastSyncedUtc)), out var d) ? d : null;
        set => Set(nameof(LastSyncedUtc), value?.ToString("O"));
    }
}
