namespace TeldaRex.Infrastructure.Identity;

/// <summary>
/// Google OAuth for Drive sync. TeldaRex speaks stock OAuth directly — no auth
/// broker, no vendor middleman — with exactly one vendor scope: drive.appdata.
///
/// Client secrets: a desktop/Web-application client can only ship its secret as code, and a
/// shipped secret is extractable regardless. The secret is nullable so a build without one
/// reports not-configured instead of crashing.
///
/// Mobile platforms use a SEPARATE client of type "iOS" / "Android". These clients have NO
/// secret: <see cref="ClientSecretForCurrentPlatform"/> returns null so the token requests go
/// out secret-free (a secret on such a client makes Google reject the request).
///
/// Mobile uses the reversed client id (<see cref="MobileRedirectUri"/>) as its redirect.
/// </summary>
public sealed class GoogleAuthOptions
{
    /// <summary>Client id placeholder nobody configured: reads as not-configured, never as a value.</summary>
    private const string Placeholder = "REPLACE_";

    /// <summary>Suffix every Google OAuth client id carries; it is dropped when building the reversed redirect scheme.</summary>
    private const string GoogleSuffix = ".apps.googleusercontent.com";

    public required string ClientId { get; init; }

    /// <summary>
    /// iOS client for the native build. It has no secret, so token requests go out secret-free.
    /// </summary>
    public string? IosClientId { get; init; }

    /// <summary>
    /// Android client for the native build. No secret, same as iOS.
    /// </summary>
    public string? AndroidClientId { get; init; }

    public required string TokenCachePath { get; init; }

    /// <summary>Client secret for the desktop client; without a usable one the desktop client reads as not configured.</summary>
    public string? ClientSecret { get; init; }

    /// <summary>
    /// Mobile-platform test, taking the OS flags as parameters so each combination can be
    /// exercised independently of the host OS.
    /// </summary>
    internal static bool IsMobilePlatform(bool isAndroid, bool isIOS, bool isMacCatalyst) =>
        isAndroid || (isIOS && !isMacCatalyst); // Mac Catalyst also reports iOS; it uses the desktop client.

    /// <summary>
    /// Must agree with the branches of ClientIdForCurrentPlatform, or a mobile client id could be
    /// paired with the desktop secret.
    /// </summary>
    private static bool IsMobile => IsMobilePlatform(
        OperatingSystem.IsAndroid(), OperatingSystem.IsIOS(), OperatingSystem.IsMacCatalyst());

    /// <summary>
    /// Android is checked before iOS; Mac Catalyst reports iOS and so falls through to the desktop
    /// branch, which also needs a usable secret.
    /// </summary>
    public string? ClientIdForCurrentPlatform =>
        OperatingSystem.IsAndroid() ? Usable(AndroidClientId)
        : OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst() ? Usable(IosClientId)
        : Usable(ClientId) is { } desktop && Usable(ClientSecret) is not null ? desktop
        : null;

    /// <summary>True when the current platform has a usable client id — the desktop client also requires a configured secret, mobile clients carry none.</summary>
    public bool IsConfigured => ClientIdForCurrentPlatform is not null;

    /// <summary>The secret that rides along in token requests — mobile clients have none, so it reads null there.</summary>
    public string? ClientSecretForCurrentPlatform => IsMobile ? null : Usable(ClientSecret);

    /// <summary>Redirect URI for the iOS/Android clients, built from the reversed client id.</summary>
    public static string MobileRedirectUri(string clientId) => $"{MobileRedirectScheme(clientId)}:/oauth2redirect";

    /// <summary>
    /// Only the Google suffix is stripped before reversing, e.g.
    /// "123-abc.apps.googleusercontent.com" gives "com.googleusercontent.apps.123-abc"; an id
    /// without the suffix is appended whole.
    /// </summary>
    public static string MobileRedirectScheme(string clientId) =>
        "com.googleusercontent.apps."
        + (clientId.EndsWith(GoogleSuffix, StringComparison.OrdinalIgnoreCase)
            ? clientId[..^GoogleSuffix.Length]
            : clientId);

    /// <summary>
    /// Null, blank, or anything starting "REPLACE_" in any case reads as unset, so a template value
    /// never reaches Google.
    /// </summary>
    private static string? Usable(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.StartsWith(Placeholder, StringComparison.OrdinalIgnoreCase) ? null : value;

    /// <summary>
    /// drive.appdata limits Drive access to the app's hidden data folder; the first three scopes
    /// only identify the signed-in user.
    /// </summary>
    public string[] Scopes { get; init; } = [
        "openid",
        "email",
        "profile",
        "https://www.googleapis.com/auth/drive.appdata"
    ];
}
