namespace TeldaRex.Application.Identity;

/// <summary>
/// A browser-based OAuth sign-in: open the authorization URL in the user's
/// browser, then catch the provider's redirect on a local loopback address.
/// On Android the platform implementation (<c>Web.AuthenticationBroker</c>)
/// catches the redirect inside an ephemeral Custom Tab; on desktop we run a
/// short-lived HTTP listener on <see cref="RedirectUri"/>.
/// </summary>
public interface IOAuthBrowserSession : IDisposable
{
    /// <summary>
    /// The loopback redirect URI to register with the OAuth provider
    /// (RFC 8252: loopback IP with a random port, never localhost).
    /// </summary>
    string RedirectUri { get; }

    /// <summary>
    /// Opens <paramref name="authorizationUrl"/> and waits for the provider
    /// to redirect back with an authorization code.
    /// </summary>
    /// <exception cref="OperationCanceledException">Cancelled — the caller maps this to <c>AuthCanceled</c>.</exception>
    Task<string> GetCodeAsync(string authorizationUrl, string expectedState, CancellationToken ct = default);
}
