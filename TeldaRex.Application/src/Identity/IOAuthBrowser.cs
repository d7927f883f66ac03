namespace TeldaRex.Application.Identity;

/// <summary>Which cloud a button sign-in is reaching for.</summary>
public enum CloudProvider
{
    /// <summary>
    /// Adding a provider also needs sign-in wiring for it, because the enum alone enables nothing.
    /// </summary>
    Microsoft,
    Google,
}

/// <summary>
/// Holds an external web sign-in round trip open on the owner's behalf.
/// <para>
/// Injected rather than implemented here because the only implementation is
/// platform-specific; a build that ships none leaves the sign-in buttons that depend on it
/// disabled.
/// </para></summary>
public interface IOAuthBrowser
{
    /// <summary>True where this build can show the owner the cloud's own page at all.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Starts the round trip and suspends until the browser comes back with the approval or
    /// the owner turns round. <paramref name="preferredRedirectUri"/>, when given, is the
    /// redirect URI to use; hand it back exactly as given.
    /// </summary>
    Task<IOAuthBrowserSession> BeginAsync(string? preferredRedirectUri = null, CancellationToken ct = default);
}
