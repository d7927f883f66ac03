/*
 * Keeps a local database in step with one remote copy of the real data, and uploads a separate
 * demo copy. Each public operation first asks the store whether it is reachable, then takes a
 * single-slot semaphore so that only one pull, push or check runs at a time; every phase change
 * goes through SetStatus, which raises StatusChanged. Change tags held in preferences show whether
 * the remote has moved since the last sync, and dirty flags show which local edits are still
 * waiting to be sent. When the remote has moved, it is downloaded to a temp file and merged into
 * the local snapshot. The merged data is then uploaded with the remote ETag as ifMatch, and a
 * conflict is retried once.
 */
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Sync;

/// <summary>
/// Immutable snapshot that SetStatus replaces as a whole; LastSyncedUtc carries over from the
/// previous status when a new one supplies none.
/// </summary>
public sealed record SyncStatus(
    SyncPhase Phase,
    DateTimeOffset? LastSyncedUtc,
    string? Error = null);

public sealed class CloudSyncService : ICloudSyncService
{
    /// <summary>
    /// Name used to query and download the real data; uploads resolve their name through
    /// SyncBlobs.For instead.
    /// </summary>
    private const string RealBlob = "teldarex.db";

    public SyncStatus Status { get; private set; }
    public event Action? StatusChanged;
    public event Action? RemoteChangesApplied;

    private readonly ICloudSyncStore _store;
    private readonly ILocalDatabaseSnapshot _snapshot;
    private readonly ISyncStatePreferences _prefs;
    /// <summary>
    /// The availability checks run before this gate is taken, so an offline store returns at once
    /// instead of waiting behind a running sync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CloudSyncService(ICloudSyncStore store, ILocalDatabaseSnapshot snapshot, ISyncStatePreferences prefs)
    {
        _store = store;
        _snapshot = snapshot;
        _prefs = prefs;
        Status = new SyncStatus(SyncPhase.Idle, null, null);
    }

    public async Task<StartupPull> PullRealOnStartupAsync(CancellationToken ct = default)
    {
        if (!await _store.IsAvailableAsync(ct))
        {
            SetStatus(SyncPhase.Offline);
            return StartupPull.Offline;
        }

        await _gate.WaitAsync(ct);
        try
        {
            SetStatus(SyncPhase.Syncing);
            var info = await _store.GetInfoAsync(RealBlob, ct);
            if (info == null)
            {
                SetStatus(SyncPhase.Synced);
                return StartupPull.NoRemote;
            }

            // An unchanged tag means the remote has not moved. When the local copy is clean and
            // has no base yet, the live database is exported as the merge base for later merges.
            if (info.CTag == _prefs.LastRealCTag)
            {
                if (!_prefs.RealDirty && !_snapshot.HasSyncBase)
                    await SaveBaseFromLiveAsync(ct);
                SetStatus(SyncPhase.Synced, _prefs.LastSyncedUtc);
                return StartupPull.UpToDate;
            }

            // The remote has moved but local edits are unsent, so nothing is downloaded, which
            // keeps those edits from being replaced; a later push or check merges them.
            if (_prefs.RealDirty)
            {
                SetStatus(SyncPhase.Synced, _prefs.LastSyncedUtc);
                return StartupPull.KeptLocalDirty;
            }

            // The download replaces the local real data wholesale, and the same file becomes the
            // sync base.
            string tmp = TempPath("pull");
            try
            {
                await _store.DownloadAsync(RealBlob, tmp, ct);
                await _snapshot.ImportRealAsync(tmp, ct);
                await _snapshot.SaveSyncBaseAsync(tmp, ct);
                _prefs.LastRealCTag = info.CTag;
                _prefs.RealDirty = false;
                _prefs.LastSyncedUtc = DateTimeOffset.UtcNow;
            }
            finally
            {
                TryDelete(tmp);
            }

            SetStatus(SyncPhase.Synced, _prefs.LastSyncedUtc);
            return StartupPull.Pulled;
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is reported through Status and returned as
            // Offline rather than thrown.
            SetStatus(SyncPhase.Error, error: ex.Message);
            return StartupPull.Offline;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task PushAsync(SyncScope scope, CancellationToken ct = default)
    {
        if (!await _store.IsAvailableAsync(ct))
        {
            SetStatus(SyncPhase.Offline);
            return;
        }

        // A demo push with no demo data returns before taking the gate and leaves the status as it
        // was.
        if (scope == SyncScope.Demo && !await _snapshot.HasDemoAsync(ct))
            return;

        await _gate.WaitAsync(ct);
        try
        {
            SetStatus(SyncPhase.Syncing);
            // Real data goes through merge-then-upload with upload forced; demo data is uploaded
            // with no ifMatch, so it overwrites whatever is remote.
            if (scope == SyncScope.Real)
                await SyncRealRetryingAsync(true, ct);
            else
                await UploadAsync(SyncScope.Demo, null, ct);
            SetStatus(SyncPhase.Synced, _prefs.LastSyncedUtc);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation by the caller restores Synced and rethrows. Any other error ends in
            // the Error phase and is not thrown.
            SetStatus(SyncPhase.Synced, _prefs.LastSyncedUtc);
            throw;
        }
        catch (Exception ex)
        {
            SetStatus(SyncPhase.Error, error: ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task CheckRemoteAsync(CancellationToken ct = default)
    {
        if (!await _store.IsAvailableAsync(ct))
        {
            SetStatus(SyncPhase.Offline);
            return;
        }

        await _gate.WaitAsync(ct);
        try
        {
            var info = await _store.GetInfoAsync(RealBlob, ct);
            // Nothing to do when the tag matches and no local edits are pending; the status is
            // left untouched.
            if (info != null && info.CTag == _prefs.LastRealCTag && !_prefs.RealDirty)
                return;

            SetStatus(SyncPhase.Syncing);
            // An upload is wanted when local edits are pending or when no remote blob exists yet.
            // For example, if the remote has moved and the local copy is clean, the call only
            // merges.
            await SyncRealRetryingAsync(_prefs.RealDirty || info == null, ct);
            SetStatus(SyncPhase.Synced, _prefs.LastSyncedUtc);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            SetStatus(SyncPhase.Synced, _prefs.LastSyncedUtc);
            throw;
        }
        catch (Exception ex)
        {
            SetStatus(SyncPhase.Error, error: ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs at most twice. The first SyncConflictException is swallowed and the sync restarts with
    /// fresh remote info; a second one fails the filter and propagates, as do all other exceptions.
    /// </summary>
    private async Task SyncRealRetryingAsync(bool upload, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await SyncRealAsync(upload, ct);
                return;
            }
            catch (SyncConflictException) when (attempt == 0)
            {
                // remote moved between merge and upload: retry once
            }
        }
    }

    private async Task SyncRealAsync(bool upload, CancellationToken ct)
    {
        var info = await _store.GetInfoAsync(RealBlob, ct);
        // RealOverwrite skips the merge, so the local copy is uploaded over the remote one
        // unchanged.
        bool remoteChanged = info != null && info.CTag != _prefs.LastRealCTag && !_prefs.RealOverwrite;

        if (remoteChanged)
        {
            string tmp = TempPath("pull");
            try
            {
                await _store.DownloadAsync(RealBlob, tmp, ct);
                var merge = await _snapshot.MergeRealAsync(tmp, ct);
                if (merge.ChangedAnything)
                    RemoteChangesApplied?.Invoke();

                // The pull-only path ends here when the merge had a base and nothing local needs
                // sending. Otherwise, such as when upload is requested, local edits are pending or
                // there was no base, the merged result is uploaded below.
                if (!upload && !_prefs.RealDirty && merge.HadBase)
                {
                    await _snapshot.SaveSyncBaseAsync(tmp, ct);
                    _prefs.LastRealCTag = info!.CTag;
                    _prefs.LastSyncedUtc = DateTimeOffset.UtcNow;
                    return;
                }
            }
            finally
            {
                TryDelete(tmp);
            }
        }
        else if (!upload)
        {
            return;
        }

        // ETag is null when no remote blob exists, so the first upload carries no precondition.
        await UploadAsync(SyncScope.Real, info?.ETag, ct);
    }

    /// <summary>
    /// Storing the CTag returned by the upload lets the next check see its own upload as unchanged.
    /// For real data the uploaded file also becomes the new base.
    /// </summary>
    private async Task UploadAsync(SyncScope scope, string? ifMatch, CancellationToken ct)
    {
        string tmp = TempPath($"push-{scope}");
        try
        {
            await _snapshot.ExportAsync(scope, tmp, ct);
            var info = await _store.UploadAsync(SyncBlobs.For(scope), tmp, ifMatch, ct);
            if (scope == SyncScope.Real)
            {
                await _snapshot.SaveSyncBaseAsync(tmp, ct);
                _prefs.LastRealCTag = info.CTag;
                _prefs.RealDirty = false;
                _prefs.RealOverwrite = false;
            }
            else
            {
                _prefs.LastDemoCTag = info.CTag;
                _prefs.DemoDirty = false;
            }
            _prefs.LastSyncedUtc = DateTimeOffset.UtcNow;
        }
        finally
        {
            TryDelete(tmp);
        }
    }

    private async Task SaveBaseFromLiveAsync(CancellationToken ct)
    {
        string tmp = TempPath("base");
        try
        {
            await _snapshot.ExportAsync(SyncScope.Real, tmp, ct);
            await _snapshot.SaveSyncBaseAsync(tmp, ct);
        }
        catch
        {
            // a missing base only means the next merge falls back to a full pull
        }
        finally
        {
            TryDelete(tmp);
        }
    }

    private static string TempPath(string what)
    {
        // Each call gets a unique file in the system temp folder from a version-7 GUID written as
        // 32 hex digits.
        return Path.Combine(Path.GetTempPath(), $"ww-{what}-{Guid.CreateVersion7():N}.db");
    }

    private void SetStatus(SyncPhase phase, DateTimeOffset? lastSynced = null, string? error = null)
    {
        // A null lastSynced keeps the previous timestamp, but the error is never carried over, so
        // any new status clears an earlier error.
        Status = new SyncStatus(phase, lastSynced ?? Status?.LastSyncedUtc, error);
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// Failures are ignored so that cleanup in a finally block never hides the exception that is
    /// already in flight.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
