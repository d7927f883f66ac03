using TeldaRex.Application.Identity;
using TeldaRex.Infrastructure.Identity;

namespace TeldaRex.App.Services;

/// <summary>
/// Switches which account the device works with, either now or, where the account's data
/// cannot be opened in this process, after a relaunch.
/// </summary>
/// <remarks>
/// The active account decides which folder's data opens at launch. Where the host can
/// relaunch itself it does; otherwise the caller is told to reopen the app to finish.
/// </remarks>
public sealed class AccountSwitcher
{
    private readonly ICloudIdentityService _identity;
    private readonly AccountRegistry _accounts;
    private readonly CloudSyncScheduler _scheduler;
    private readonly AuthState _auth;
    private readonly IAppPlatform _platform;

    public AccountSwitcher( ICloudIdentityService identity, AccountRegistry accounts, CloudSyncScheduler scheduler,
        AuthState auth, IAppPlatform platform )
    {
        _identity = identity;
        _accounts = accounts;
        _scheduler = scheduler;
        _auth = auth;
        _platform = platform;
    }

    /// <summary>Signs in interactively; <see cref="AccountOpen.Here"/> unless a relaunch is needed.</summary>
    /// <remarks>A failed sign-in puts syncing back the way it was.</remarks>
    public async Task<(AppUser User, AccountOpen Open)> SignInAsync( CloudProvider provider,
        CancellationToken ct = default )
    {
        // Read before leaving, since leaving suspends the scheduler and would always report it
        // off.
        bool wasEnabled = _scheduler.Enabled;
        await LeaveCurrentAsync( ct );
        AppUser user;
        try
        {
            user = await _identity.SignInInteractiveAsync( provider, ct );
        }
        catch
        {
            // Only the flag is restored; the account that was left stays left.
            _scheduler.Enabled = wasEnabled;
            throw;
        }

        // Settle re-enables syncing only for an account opened here, never one waiting on a
        // relaunch.
        return (user, Settle(OpenActive(), wasEnabled));
    }

    public async Task<AccountOpen> SwitchToAsync( KnownAccount account, CancellationToken ct = default )
    {
        bool wasEnabled = _scheduler.Enabled;
        await LeaveCurrentAsync( ct );
        // The switch happens after the flush, so pending work goes to the account it belongs to.
        _identity.SwitchTo( account.Key );
        return Settle( OpenActive(), wasEnabled );
    }

    /// <remarks>Syncing resumes only when the account opened in this process and was syncing before.</remarks>
    private AccountOpen Settle( AccountOpen open, bool wasEnabled )
    {
        if ( open == AccountOpen.Here && wasEnabled )
        {
            _scheduler.Enabled = true;
        }

        return open;
    }

    public async Task SignOutAsync( CancellationToken ct = default )
    {
        await LeaveCurrentAsync( ct );
        // Auth state is cleared only after the provider sign-out returns; a throw there leaves it
        // set.
        await _identity.SignOutAsync( ct );
        _auth.Set( null );
    }

    /// <summary>Pushes what this device owes its current account, then suspends syncing.</summary>
    /// <remarks>
    /// A failed push does not stop the account from being left; what did not reach the cloud
    /// is still on the device.
    /// </remarks>
    private async Task LeaveCurrentAsync( CancellationToken ct )
    {
        // Flushing without an active provider has no account to push to, so only the suspend runs.
        if ( _scheduler.Enabled && _identity.ActiveProvider is not null )
        {
            try
            {
                await _scheduler.FlushAsync( ct );
            }
            catch ( Exception )
            {
            }
        }

        // Runs whether or not the flush succeeded, so no sync reaches the account being left.
        _scheduler.Suspend();
    }

    private AccountOpen OpenActive()
    {
        KnownAccount? active = _accounts.Active;
        // With no active account there is no folder to open, so it counts as opened here.
        if ( active is null || AccountScope.IsOpen( _accounts.FolderFor( active ) ) )
        {
            return AccountOpen.Here;
        }

        if ( !_platform.CanRestart )
        {
            return AccountOpen.ReopenToFinish;
        }

        // Restarting is returned after asking the host to relaunch; callers should not go on using
        // this process.
        _platform.Restart();
        return AccountOpen.Restarting;
    }
}
