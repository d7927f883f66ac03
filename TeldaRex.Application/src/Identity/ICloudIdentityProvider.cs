namespace TeldaRex.Application.Identity;

/// <summary>
/// One implementation per cloud provider; silent restore, interactive sign-in, sign-out and tokens
/// all act on accounts of that provider only. The id_token member has a default body returning
/// null, so implementations without OpenID Connect need not override it.
/// </summary>
public interface ICloudIdentityProvider
{
    /// <summary>
    /// The cloud provider this implementation serves.
    /// </summary>
    CloudProvider Provider { get; }

    /// <summary>
    /// Whether this provider has been configured in options.
    /// </summary>
    bool IsConfigured { get; }


    /// <summary>
    /// Try to get a signed-in account without user interaction.
    ///  When <paramref name="accountId"/> is given, restore that specific
    /// account. Returns null when no account can be restored.
    /// </summary>
    Task<AppUser?> TrySignInSilentAsync(string? accountId = null, CancellationToken ct = default);

    /// <summary>
    /// Launch the system browser for OAuth. Returns the signed-in user.
    /// </summary>
    Task<AppUser> SignInInteractiveAsync(CancellationToken ct = default);

    /// <summary>
    /// Sign out this provider. When <paramref name="accountId"/> is given,
    /// sign out just that account.
    /// </summary>
    Task SignOutAsync(string? accountId = null, CancellationToken ct = default);

    /// <summary>
    /// Get an access token for the cloud service. Returns null
    /// when no account is signed in.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Get an OpenID Connect id_token for the active session, or null when
    /// there is none or the provider doesn't expose one (the default).
    /// </summary>
    Task<string?> GetIdTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
