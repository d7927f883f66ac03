using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TeldaRex.Application.Identity;

namespace TeldaRex.Infrastructure.Identity;

/// <summary>
/// Google Sign-In via an OAuth 2.0 authorization-code + PKCE flow run through the system browser. Caches
/// every signed-in account's refresh token in the protected token file so subsequent sessions reopen
/// silently for the chosen account. No Google SDK: the consent page and token exchange are plain HTTPS via
/// a per-platform <see cref="IOAuthBrowser"/>.
/// </summary>
/// <param name="tokenFile">Where the refresh tokens live; a default protected token file when null.</param>
public sealed class GoogleIdentityService(
    GoogleAuthOptions options,
    HttpClient http,
    IOAuthBrowser browser,
    ProtectedTokenFile? tokenFile = null) : ICloudIdentityProvider
{
    private GoogleAuthOptions _options = options;

    private HttpClient _http = http;

    private IOAuthBrowser _browser = browser;

    private readonly ProtectedTokenFile _tokenFile = tokenFile ?? new ProtectedTokenFile();
    private const string AuthorizeEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    private const string RevokeEndpoint = "https://oauth2.googleapis.com/revoke";
    private const string UserInfoEndpoint = "https://openidconnect.googleapis.com/v1/userinfo";
    private string? _accountId;
    public CloudProvider Provider => CloudProvider.Google;

    public bool IsConfigured => _options.IsConfigured && _browser.IsSupported;

    public async Task<AppUser?> TrySignInSilentAsync(
        string? accountId = null,
        CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            return null;
        }

        Dictionary<string, CachedSession> sessions = LoadAll();
        // With no account id, pick a session only when exactly one is cached. With zero or several
        // cached, there is no safe default, and the caller must choose or sign in.
        CachedSession? cached = accountId != null
            ? sessions.GetValueOrDefault(accountId)
            : sessions.Count == 1
                ? sessions.Values.Single()
                : null;
        if (cached is null)
        {
            return null;
        }

        // Nothing goes over the network here. Tokens are refreshed lazily on the first
        // GetAccessTokenAsync or GetIdTokenAsync call.
        _accountId = cached.Id;
        return new AppUser(cached.Id, cached.Name, cached.Email, CloudProvider.Google);
    }

    /// <summary>Opens the consent page in the system browser, exchanges the returned code, and signs in.</summary>
    public async Task<AppUser> SignInInteractiveAsync(CancellationToken ct = default)
    {
        string clientId = _options.ClientIdForCurrentPlatform
            ?? throw new InvalidOperationException(
                "Google sign-in isn't configured for this platform. Add the matching Google Cloud OAuth client id in MauiProgram — see docs/google-signin-setup.md.");
        if (!_browser.IsSupported)
        {
            throw new InvalidOperationException(
                "Google sign-in can't open a browser on this platform; use Microsoft sign-in on this device.");
        }

        // This is the PKCE verifier: 32 random bytes become 43 base64url chars, which falls inside
        // the 43–128 range the S256 challenge requires.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // Random state ties the redirect back to this request. GetCodeAsync receives it so it can
        // check the returned value.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));

        // The mobile redirect URI is platform-specific; hand it to the browser before it starts, which
        // reports the redirect URI it actually uses.
        IOAuthBrowserSession session = await _browser.BeginAsync(GoogleAuthOptions.MobileRedirectUri(clientId), ct);
        try
        {
            // Use the redirect URI the session reports, not the one passed in. The token exchange
            // must repeat exactly the URI sent on the consent page.
            string redirectUri = session.RedirectUri;
            string authorizeUrl = $"{AuthorizeEndpoint}" +
                $"?client_id={Uri.EscapeDataString(clientId)}" +
                $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                "&response_type=code" +
                "&scope=" + Uri.EscapeDataString(string.Join(' ', _options.Scopes)) +
                $"&code_challenge={challenge}" +
                "&code_challenge_method=S256" +
                $"&state={state}" +
                "&access_type=offline" +
                "&prompt=consent";
                string code = await session.GetCodeAsync(authorizeUrl, state, ct);

            TokenResponse token = await ExchangeAsync(new Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["code"] = code,
                ["code_verifier"] = verifier,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = redirectUri,
            }, ct);

            string refresh = token.RefreshToken
                ?? throw new InvalidOperationException(
                    "Google did not return a refresh token. Remove TeldaRex from your Google account's third-party access and sign in again.");

            AppUser user = await FetchUserAsync(token.AccessToken, ct);
            // The session is cached under the userinfo "sub" (or its fallbacks), which becomes the
            // account id used by silent sign-in and sign-out.
            Save(new CachedSession(refresh, token.AccessToken, token.ExpiresAt, user.Id, user.DisplayName, user.Email, token.IdToken));
            _accountId = user.Id;
            return user;
        }
        finally
        {
            // Dispose the browser session on every path, including cancellation and failed
            // exchanges.
            session.Dispose();
        }
    }

    /// <summary>
    /// Clears the cached refresh tokens (every account's, or only the given account's) and revokes them at
    /// Google without waiting for the result.
    /// </summary>
    public Task SignOutAsync(
        string? accountId = null,
        CancellationToken ct = default)
    {
        IReadOnlyList<CachedSession> targets = LoadAll().Values
            .Where(x => accountId is null || x.Id == accountId)
            .ToList();
        foreach (CachedSession target in targets)
        {
            // Delete before revoking, so the cache is empty even if the revoke request never
            // completes.
            Delete(target.Id);
            // The revoke call is fire-and-forget with no cancellation, so sign-out never waits on
            // the network or fails because of it. The local delete has already happened either
            // way.
            _ = _http.PostAsync(RevokeEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = target.RefreshToken
            }), CancellationToken.None);
        }

        // Clear the current account only if it was among those signed out. Signing out some other
        // account leaves the active session in place.
        if (accountId is null || accountId == _accountId)
        {
            _accountId = null;
        }

        return Task.CompletedTask;
    }

    /// <summary>A fresh-enough access token for the current session, or null if there's no session.</summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
        => (await FreshSessionAsync(s => s.AccessToken is not null && s.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1), ct))?.AccessToken;

    /// <summary>A fresh-enough ID token (the <c>openid</c> JWT) for the current session, or null.</summary>
    public async Task<string?> GetIdTokenAsync(CancellationToken ct = default)
    {
        CachedSession? session = await FreshSessionAsync(s => IdTokens.IsFresh(s.IdToken), ct);
        // FreshSessionAsync can hand back a stale session after a network failure, or a refreshed
        // one with no new ID token. Checking again means a stale ID token is never returned.
        return IdTokens.IsFresh(session?.IdToken) ? session.IdToken : null;
    }

    private async Task<CachedSession?> FreshSessionAsync(Func<CachedSession, bool> isFresh, CancellationToken ct)
    {
        // Only the current account (_accountId) is considered. Before a sign-in, silent or
        // interactive, this returns null.
        CachedSession? cached = Load();
        if (cached is null)
        {
            return null;
        }

        // The freshness test comes from the caller: access tokens need more than one minute left,
        // ID tokens more than the five-minute Slack. A session can be fresh for one and stale for
        // the other, and either case triggers a refresh.
        if (isFresh(cached))
        {
            return cached;
        }

        try
        {
            TokenResponse refreshed = await ExchangeAsync(new Dictionary<string, string>
            {
                ["client_id"] = _options.ClientIdForCurrentPlatform!,
                ["refresh_token"] = cached.RefreshToken,
                ["grant_type"] = "refresh_token",
            }, ct);
            // Google omits the refresh token on refresh responses; keep the one we already have, and the
            // previous ID token when no new one comes back.
            var updated = cached with
            {
                AccessToken = refreshed.AccessToken,
                ExpiresAt = refreshed.ExpiresAt,
                IdToken = refreshed.IdToken ?? cached.IdToken,
            };
            Save(updated);
            return updated;
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            // The refresh token itself was refused (usually revoked) — this session needs an explicit sign-in.
            Delete(cached.Id);
            return null;
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Forbidden)
        {
            // A refusal that isn't about the token itself must not end the session silently.
            throw;
        }
        catch (HttpRequestException)
        {
            // Offline, timed out, rate-limited, or a Google-side fault. Keep the session and give the
            // caller the session it has.
            return cached;
        }
    }

    private async Task<TokenResponse> ExchangeAsync(
        Dictionary<string, string> form,
        CancellationToken ct)
    {
        // A client secret is only added for platforms whose options carry one. A null secret means
        // a public client relying on PKCE alone.
        string? secret = _options.ClientSecretForCurrentPlatform;
        if (secret is not null)
        {
            // Added here so every exchange/refresh call site doesn't have to remember it.
            form["client_secret"] = secret;
        }

        using HttpResponseMessage res = await _http.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form), ct);
        string body = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // The status code is carried on the exception so FreshSessionAsync can tell a refused
            // token from a transient fault. The body is cut to 200 chars to keep the message
            // short.
            throw new HttpRequestException($"Google token request failed ({(int)res.StatusCode}): {Describe(body)}", null, res.StatusCode);
        }

        using JsonDocument doc = JsonDocument.Parse(body);
        JsonElement root = doc.RootElement;
        string accessToken = (root.TryGetProperty("access_token", out JsonElement at) ? at.GetString() : null) ?? throw new InvalidOperationException("Google's token response had no access_token.");
        // A missing or non-integer expires_in is taken as one hour.
        int expiresIn = root.TryGetProperty("expires_in", out JsonElement ei) && ei.TryGetInt32(out int v) ? v : 3600;
        string? refresh = root.TryGetProperty("refresh_token", out JsonElement rt) ? rt.GetString() : null;
        string? idToken = root.TryGetProperty("id_token", out JsonElement it) ? it.GetString() : null;
        return new TokenResponse(accessToken, refresh, DateTimeOffset.UtcNow.AddSeconds(expiresIn), idToken);
    }

    private async Task<AppUser> FetchUserAsync(string accessToken, CancellationToken ct)
    {
        using HttpRequestMessage req = new(HttpMethod.Get, UserInfoEndpoint);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using HttpResponseMessage res = await _http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();

        using JsonDocument doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        JsonElement root = doc.RootElement;
        string? email = Get("email");
        return new AppUser(
            Get("sub") ?? email ?? "google-account",
            DisplayName: Get("name") ?? email ?? "Google account",
            email,
            CloudProvider.Google);

        string? Get(string name) => root.TryGetProperty(name, out JsonElement e) ? e.GetString() : null;
    }

    private CachedSession? Load()
    {
        string? id = _accountId;
        return id is null ? null : LoadAll().GetValueOrDefault(id);
    }

    private Dictionary<string, CachedSession> LoadAll()
    {
        try
        {
            // A null read means no cache file yet, which counts as no sessions.
            byte[]? raw = _tokenFile.Read(_options.TokenCachePath);
            if (raw is null)
            {
                return [];
            }

            string data = Encoding.UTF8.GetString(raw);
            using JsonDocument shape = JsonDocument.Parse(data);
            // The old single-session format has RefreshToken at its root. The current format is a
            // map keyed by account id, whose keys are never that property name.
            if (shape.RootElement.TryGetProperty("RefreshToken", out _))
            {
                // One-time migration for the previous single-account cache format.
                CachedSession? old = JsonSerializer.Deserialize<CachedSession>(data);
                return old is null ? [] : new() { [old.Id] = old };
            }

            return JsonSerializer.Deserialize<Dictionary<string, CachedSession>>(data) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private void Save(CachedSession session)
    {
        // Read-modify-write of the whole file keeps the other accounts' sessions intact.
        Dictionary<string, CachedSession> all = LoadAll();
        all[session.Id] = session;
        Write(all);
    }

    private void Delete(string id)
    {
        try
        {
            Dictionary<string, CachedSession> all = LoadAll();
            if (!all.Remove(id))
            {
                return;
            }

            // When the last account is removed, the file is deleted rather than left holding an
            // empty map.
            if (all.Count == 0)
            {
                if (File.Exists(_options.TokenCachePath))
                {
                    File.Delete(_options.TokenCachePath);
                }

                return;
            }

            Write(all);
        }
        catch
        {
            // No cached tokens or a locked file — already signed out.
        }
    }

    /// <summary>Persists every cached session through the protected token file.</summary>
    private void Write(Dictionary<string, CachedSession> all)
    {
        _tokenFile.Write(_options.TokenCachePath, JsonSerializer.SerializeToUtf8Bytes(all));
    }

    /// <summary>
    /// Base64url (RFC 4648 §5) without padding, as PKCE and state values require.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Describe(string body) => body.Length > 200 ? body[..200] + "…" : body;

    private sealed record CachedSession(
        string RefreshToken,
        string? AccessToken,
        DateTimeOffset ExpiresAt,
        string Id,
        string Name,
        string? Email,
        string? IdToken = null);

    private sealed record TokenResponse(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt, string? IdToken);
}

/// <summary>
/// Reads a Google ID token's expiry without verifying its signature; the token comes straight from
/// Google's token endpoint.
/// </summary>
public static class IdTokens
{
    /// <summary>
    /// How long an existing token is still worth sending: a token that expires within this window is
    /// treated as expired.
    /// </summary>
    private static readonly TimeSpan Slack = TimeSpan.FromMinutes(5);

    /// <summary>Whether the token has time left to be used.</summary>
    public static bool IsFresh(string? jwt, DateTimeOffset? now = null)
        => ExpiresAt(jwt) is { } expiry && expiry > (now ?? DateTimeOffset.UtcNow) + Slack;

    /// <summary>The token's <c>exp</c> claim, or null when it has none to read.</summary>
    public static DateTimeOffset? ExpiresAt(string? jwt)
    {
        string[]? parts = jwt?.Split('.');
        // A JWT has exactly three dot-separated parts. Null input or any other shape has no
        // readable expiry.
        if (parts?.Length != 3)
        {
            return null;
        }

        try
        {
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64url drops the '=' padding, so restore it to a multiple of four before
            // decoding. For example, a 22-char payload gets (4 - 22 % 4) % 4 = 2 pads, and a
            // 24-char one gets 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using JsonDocument doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return doc.RootElement.TryGetProperty("exp", out JsonElement exp) && exp.TryGetInt64(out long seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}
