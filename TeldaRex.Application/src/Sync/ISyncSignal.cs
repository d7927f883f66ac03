namespace TeldaRex.Application.Sync;

/// <summary>Signals that local data changed.</summary>
public interface ISyncSignal
{
    /// <summary>
    /// Called after local edits so the dirty flag is set and a push can follow.
    /// </summary>
    void NotifyChanged();
}

/// <summary>Per-scope persistence for the sync machinery.</summary>
public interface ISyncStatePreferences
{
    /// <summary>CTag of the Real snapshot this device last synced; empty = never.</summary>
    string LastRealCTag { get; set; }
    /// <summary>CTag of the Demo snapshot this device last synced; empty = never.</summary>
    string LastDemoCTag { get; set; }
    /// <summary>Whether the Real database was edited since the last sync.</summary>
    bool RealDirty { get; set; }
    /// <summary>Whether the Demo database was edited since the last sync.</summary>
    bool DemoDirty { get; set; }
    /// <summary>
    /// Whether the next Real sync should replace the remote copy with the local one instead of
    /// merging.
    /// </summary>
    bool RealOverwrite { get; set; }
    /// <summary>UTC time the Real snapshot last synced (successful pull or push).</summary>
    DateTimeOffset? LastSyncedUtc { get; set; }
}
