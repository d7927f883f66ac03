using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace TeldaRex.Application.Sync;

/// <summary>Which tree the sync operates on.</summary>
public enum SyncScope
{
    /// <summary>The local Real tree (default database).</summary>
    Real,
    /// <summary>The sandbox Demo tree (demo database).</summary>
    Demo
}

/// <summary>Where the sync currently stands.</summary>
public enum SyncPhase
{
    /// <summary>
    /// No sync has run yet in this session, or nothing is pending.
    /// </summary>
    Idle,
    /// <summary>
    /// An upload or pull is in progress.
    /// </summary>
    Syncing,
    /// <summary>Last sync completed.</summary>
    Synced,
    /// <summary>
    /// The cloud could not be reached or the user is not signed in; local edits stay dirty until a
    /// later push.
    /// </summary>
    Offline,
    /// <summary>
    /// The last sync attempt failed.
    /// </summary>
    Error
}

/// <summary>Outcome of the startup pull of the Real database.</summary>
public enum StartupPull
{
    /// <summary>Not signed in / cloud unreachable — nothing to pull.</summary>
    Offline,
    /// <summary>No remote copy exists yet (fresh account).</summary>
    NoRemote,
    /// <summary>Already holds the exact copy the server last accepted.</summary>
    UpToDate,
    /// <summary>Remote had newer data — local replaced, nothing to send back.</summary>
    Pulled,
    /// <summary>Local had unsynced changes — kept and will be uploaded.</summary>
    KeptLocalDirty
}

/// <summary>
/// Abstracts the local-DB snapshot/swap. Export copies the scoped database file to a path;
/// import copies a file back into place for the Real tree.
/// </summary>
public interface ILocalDatabaseSnapshot
{
    /// <summary>
    /// The exported file is what gets uploaded, so it must be a complete copy of the scoped
    /// database.
    /// </summary>
    Task ExportAsync(SyncScope scope, string destinationPath, CancellationToken ct = default);
    /// <summary>
    /// Only the Real tree can be replaced from a file; the Demo tree is only exported.
    /// </summary>
    Task ImportRealAsync(string sourcePath, CancellationToken ct = default);
    /// <summary>Whether the Demo database holds data on this device.</summary>
    Task<bool> HasDemoAsync(CancellationToken ct = default);
    /// <summary>Merges a downloaded remote copy into the local Real database.</summary>
    Task<SyncMergeResult> MergeRealAsync(string remotePath, CancellationToken ct = default);
    /// <summary>Whether a base copy from the last sync is stored.</summary>
    bool HasSyncBase { get; }
    /// <summary>Stores the given synced copy as the base for later merges.</summary>
    Task SaveSyncBaseAsync(string syncedPath, CancellationToken ct = default);
}

/// <summary>Keeps the local database in sync with the per-user cloud copy.</summary>
/// <remarks>
/// Edits set a per-scope dirty flag and request a push; on startup the Real copy is pulled first.
/// </remarks>
public interface ICloudSyncService
{
    /// <summary>Current sync status (drives the Settings panel).</summary>
    SyncStatus Status { get; }

    /// <summary>Raised whenever <see cref="Status"/> changes.</summary>
    event Action? StatusChanged;

    /// <summary>Pulls the Real database once on startup before the shell's first read.</summary>
    Task<StartupPull> PullRealOnStartupAsync(CancellationToken ct = default);

    /// <summary>Queues an immediate upload of the given scope (also called after local edits).</summary>
    Task PushAsync(SyncScope scope, CancellationToken ct = default);

    /// <summary>Refreshes the database after requesting newer data from server</summary>
    Task CheckRemoteAsync(CancellationToken ct = default);

    /// <summary>Raised after an upstream pull was applied to the local database.</summary>
    event Action? RemoteChangesApplied;
}
