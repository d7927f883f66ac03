namespace TeldaRex.Application.Identity;

/// <summary>
/// Combines the providers behind one active account. Unlike the per-provider contract, silent
/// sign-in, sign-out and tokens take no account id and act on the active account; switching between
/// saved accounts goes through SwitchTo with the KnownAccount key. GetIdTokenAsync returns null
/// unless an implementation overrides it.
/// </summary>
public interface ICloudIdentityService
{
    /// <summary>
    /// Gets the provider of the active identity, or null when none is active.
    /// </summary>
    CloudProvider? ActiveProvider { get; }


    /// <summary>
    /// Gets the providers that are configured in options.
    /// </summary>
    IReadOnlyList<CloudProvider> AvailableProviders { get; }

    /// <summary>
    /// Gets all saved accounts, signed-in and signed-out.
    /// </summary>
    IReadOnlyList<KnownAccount> Accounts { get; }

    /// <summary>
    /// Get the account the UI is currently displaying.
    /// </summary>
    KnownAccount? ActiveAccount { get; }

    /// <summary>
    /// Try to get an existing signed-in user without user interaction. Returns null
    /// when no account can be restored.
    /// </summary>
    Task<AppUser?> TrySignInSilentAsync(CancellationToken ct = default);

    /// <summary>
    /// Launch the user's browser for an OAuth consent flow. Returns the account the user has signed in as.
    /// </summary>
    Task<AppUser> SignInInteractiveAsync(CloudProvider provider, CancellationToken ct = default);

    /// <summary>
    /// Switches to the saved account with the given key.
    /// </summary>
    void SwitchTo(string accountKey);

    /// <summary>
    /// Sign the user out from the service. 
    /// </summary>
    Task SignOutAsync(CancellationToken ct = default);

    /// <summary>
    /// Get an access token for the cloud service to authenticate API calls. Returns null when there is no signed in account 
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the OpenID Connect id_token of the active account, or null when
    /// there is none (the default).
    /// </summary>
    Task<string?> GetIdTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
