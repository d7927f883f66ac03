using TeldaRex.Application.Sync;

namespace TeldaRex.App.Services;

/// <summary>
/// Turns local edits into cloud pushes. Every write marks the open scope (the real ledger, or the
/// demo in demo mode) dirty; while enabled, a push follows once the edits have gone quiet. The
/// dirty flag is cleared only by a successful push, so a failed or suspended one is retried by
/// the next edit or flush.
/// </summary>
public sealed class CloudSyncScheduler(ICloudSyncService sync, ISyncStatePreferences prefs, AppSession session) : ISyncSignal
{
    private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(5);
    private CancellationTokenSource? _pending;

    /// <summary>Off until the startup pull is resolved, and while no account is open.</summary>
    public bool Enabled { get; set; }

    public void NotifyChanged()
    {
        var scope = session.Mode == DataMode.Demo ? SyncScope.Demo : SyncScope.Real;
        if (scope == SyncScope.Demo) prefs.DemoDirty = true;
        else prefs.RealDirty = true;
        if (!Enabled) return;

        var next = new CancellationTokenSource();
        Interlocked.Exchange(ref _pending, next)?.Cancel();
        _ = PushWhenQuietAsync(scope, next.Token);
    }

    /// <summary>Pushes whatever is dirty now, without waiting for the quiet period.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        Interlocked.Exchange(ref _pending, null)?.Cancel();
        if (prefs.RealDirty) await sync.PushAsync(SyncScope.Real, ct);
        if (prefs.DemoDirty) await sync.PushAsync(SyncScope.Demo, ct);
    }

    /// <summary>Stops syncing and drops a push that is waiting; the dirty flags stay.</summary>
    public void Suspend()
    {
        Enabled = false;
        Interlocked.Exchange(ref _pending, null)?.Cancel();
    }

    private async Task PushWhenQuietAsync(SyncScope scope, CancellationToken ct)
    {
        try
        {
            await Task.Delay(Quiet, ct);
            await sync.PushAsync(scope, ct);
        }
        catch (Exception)
        {
            // Cancelled by a newer edit or a suspend, or the push failed: the flag stays set.
        }
    }
}
