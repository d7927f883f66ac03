using TeldaRex.Application.Identity;
using TeldaRex.Application.Sync;

namespace TeldaRex.App.Services;

/// <summary>
/// The single sign-in gate. Exists to make one guarantee structural: the sync
/// worker does not start before the startup pull. Online initialization runs at
/// most once, however many callers race into it.
/// </summary>
public sealed class SessionStartup
{
    private readonly ICloudSyncService _sync;
    private readonly StartupBootstrapper _bootstrap;
    private readonly CloudSyncScheduler _scheduler;
    private readonly ISyncStatePreferences _prefs;
    private readonly AuthState _auth;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _started;
    private bool _startedOnline;

    public SessionStartup(ICloudSyncService sync, StartupBootstrapper bootstrap,
        CloudSyncScheduler scheduler, ISyncStatePreferences prefs, AuthState auth)
    {
        _sync = sync;
        _bootstrap = bootstrap;
        _scheduler = scheduler;
        _prefs = prefs;
        _auth = auth;
    }

    public async Task BeginAsync(AppUser user)
    {
        // The scheduler is enabled inside the call once the pull and bootstrap succeed; an
        // exception there leaves it disabled and no user set.
        await InitializeOnceAsync(online: true, user);

        // Enabled only after the startup pull has been resolved.
        _scheduler.Enabled = true;
        _auth.Set(user);
    }

    /// <summary>
    /// Starts a session without a provider: the local database is initialized
    /// with no user and no startup pull, and an offline user is set. Online sync
    /// is not started.
    /// </summary>
    public async Task BeginOfflineAsync()
    {
        await InitializeOnceAsync(online: false, user: null);
        // Set on every call, even if an earlier call already initialized the session.
        _auth.Set(new AppUser("offline", "Offline", null, null));
        // Deliberately not setting _scheduler.Enabled.
    }

    private async Task InitializeOnceAsync(bool online, AppUser? user)
    {
        // Serializes racing callers so that only the first one performs the pull and bootstrap.
        await _gate.WaitAsync();
        try
        {
            // _started is set only at the end, so a failed pull or bootstrap lets the next caller
            // try again.
            if (online ? _startedOnline : _started) return; // lost the race: no second pull

            // Once, before anything can write. A failure stops here on purpose.
            var pull = online
                ? await _sync.PullRealOnStartupAsync()
                : StartupPull.Offline;

            // Runs after the pull, so the local database starts from pulled data before anything
            // can write.
            await _bootstrap.InitializeAsync(user);

            if (online)
            {
                _scheduler.Enabled = true;
                // After a pull, or with local changes pending, push the real
                // ledger straight away.
                if (pull == StartupPull.Pulled || _prefs.RealDirty)
                    _sync.PushAsync(SyncScope.Real);
            }
            _started = true;
            _startedOnline |= online;
        }
        finally { _gate.Release(); }
    }
}
