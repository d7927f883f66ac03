/*
 * Signs users in with Microsoft consumer accounts through MSAL's public client behind
 * ICloudIdentityProvider. If ClientId is blank or a REPLACE_ placeholder, no MSAL app is built:
 * interactive sign-in throws, sign-out does nothing, and the other methods return null. Silent or
 * interactive sign-in stores the account's id in _accountId. GetAccessTokenAsync and
 * GetIdTokenAsync use that id to find the account for silent token requests, and sign-out can
 * clear it. Except on Android and plain iOS, the MSAL token cache is read from and written to one
 * file through ProtectedTokenFile around every cache access.
 */
using Microsoft.Identity.Client;
using TeldaRex.Application.Common;
using TeldaRex.Application.Identity;

namespace TeldaRex.Infrastructure.Identity;

public sealed class MicrosoftAuthOptions
{
    /// <summary>
    /// From your Azure app registration. For a public native client this is a public identifier,
    /// not a secret. Leave empty until you register the app.
    /// </summary>
    public required string ClientId { get; init; }

    /// <summary>
    /// The consumers tenant limits sign-in to personal Microsoft accounts.
    /// </summary>
    public string Authority { get; init; } = "https://login.microsoftonline.com/consumers";
    public string RedirectUri { get; init; } = "http://localhost";

    /// <summary>
    /// User.Read for the email; Files.ReadWrite.AppFolder for OneDrive's per-app private folder.
    /// </summary>
    public string[] Scopes { get; init; } = ["User.Read", "Files.ReadWrite.AppFolder"];

    /// <summary>Where the token cache is persisted across launches. Required.</summary>
    public required string TokenCachePath { get; init; }

    /// <summary>
    /// The prefix test ignores case, so "replace_me" counts as unconfigured too.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId)
        && !ClientId.StartsWith("REPLACE_", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// MSAL for Microsoft consumer accounts.
/// Browser sign-in on every platform, including iOS and Android.
/// </summary>
public sealed class MicrosoftIdentityService : ICloudIdentityProvider
{
    private readonly MicrosoftAuthOptions _options;
    /// <summary>
    /// Null whenever the options are unconfigured. Every public method checks it first.
    /// </summary>
    private readonly IPublicClientApplication? _app;
    /// <summary>
    /// The home account identifier from the last successful sign-in. It stays null until then.
    /// </summary>
    private string? _accountId;

    public CloudProvider Provider => CloudProvider.Microsoft;
    public bool IsConfigured => _options.IsConfigured;

    /// <summary>
    /// Without a tokenFile, a ProtectedTokenFile with no vault is used, which writes the cache
    /// unencrypted.
    /// </summary>
    public MicrosoftIdentityService(MicrosoftAuthOptions options, ProtectedTokenFile? tokenFile = null)
    {
        _options = options;
        if (!options.IsConfigured) return;

        _app = PublicClientApplicationBuilder.Create(options.ClientId)
            .WithAuthority(options.Authority, validateAuthority: true)
            .WithRedirectUri(options.RedirectUri)
            .Build();

        // No file cache on Android and iOS; elsewhere the cache lives in one file.
        if (!OperatingSystem.IsAndroid()
            && !(OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst()))
            EnablePersistentCache(_app.UserTokenCache, options.TokenCachePath,
                                  tokenFile ?? new ProtectedTokenFile());
    }

    /// <summary>
    /// With no accountId, the first cached account is used. A null result tells the caller to fall
    /// back to interactive sign-in.
    /// </summary>
    public async Task<AppUser?> TrySignInSilentAsync(string? accountId = null, CancellationToken ct = default)
    {
        if (_app is null) return null;
        IAccount? account = accountId is null ? await FirstAccountAsync() : await _app.GetAccountAsync(accountId);
        if (account is null) return null;
        try
        {
            // This succeeds from the cache or a refresh token. It throws MsalUiRequiredException
            // when the user must interact again.
            AuthenticationResult result = await _app.AcquireTokenSilent(_options.Scopes, account).ExecuteAsync(ct);
            AppUser user = ToUser(result);
            _accountId = user.Id;
            return user;
        }
        catch (MsalUiRequiredException)
        {
            return null; // needs interactive consent
        }
    }

    public async Task<AppUser> SignInInteractiveAsync(CancellationToken ct = default)
    {
        if (_app is null)
            throw new InvalidOperationException(
                "Microsoft sign-in isn't configured yet. Add your Azure app registration's client ID in MauiProgram.");

        // The system browser is used instead of an embedded view. SelectAccount makes the user
        // choose an account even if one is cached.
        AuthenticationResult result = await _app.AcquireTokenInteractive(_options.Scopes)
            .WithUseEmbeddedWebView(false)
            .WithPrompt(Prompt.SelectAccount)
            .ExecuteAsync(ct);

        AppUser user = ToUser(result);
        _accountId = user.Id;
        return user;
    }

    public async Task SignOutAsync(string? accountId = null, CancellationToken ct = default)
    {
        if (_app is null) return;
        foreach (IAccount account in await _app.GetAccountsAsync())
        {
            // A null accountId removes every cached account. Otherwise only the account whose home
            // identifier matches is removed.
            if (accountId is not null && account.HomeAccountId?.Identifier != accountId) continue;
            await _app.RemoveAsync(account);
        }
        // Removing some other account leaves the current session's id in place.
        if (accountId is null || accountId == _accountId) _accountId = null;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // This needs a sign-in earlier in this instance. After a restart, TrySignInSilentAsync
        // must run first to set _accountId.
        if (_app is null || _accountId is null) return null;
        IAccount? account = await _app.GetAccountAsync(_accountId);
        if (account is null) return null;
        try
        {
            // Only the UI-required case is turned into null. Other MSAL errors reach the caller.
            return (await _app.AcquireTokenSilent(_options.Scopes, account).ExecuteAsync(ct)).AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            return null;
        }
    }

    public async Task<string?> GetIdTokenAsync(CancellationToken ct = default)
    {
        if (_app is null || _accountId is null) return null;
        IAccount? account = await _app.GetAccountAsync(_accountId);
        if (account is null) return null;
        try
        {
            AuthenticationResult result = await _app.AcquireTokenSilent(_options.Scopes, account)
                .ExecuteAsync(ct);
            // The token is returned only if IdTokens.IsFresh accepts it. Otherwise a forced
            // refresh gives it one more try.
            if (IdTokens.IsFresh(result.IdToken))
                return result.IdToken;
            // MSAL caches the id token with the access token; the cached one may be past
            // its lifetime, so force a refresh before giving up.
            result = await _app.AcquireTokenSilent(_options.Scopes, account)
                .WithForceRefresh(true)
                .ExecuteAsync(ct);
            // Any MsalException in either attempt also comes back as null.
            return IdTokens.IsFresh(result.IdToken) ? result.IdToken : null;
        }
        catch (MsalException)
        {
            return null;
        }
    }

    private async Task<IAccount?> FirstAccountAsync() => _app is null
        ? null : (await _app.GetAccountsAsync()).FirstOrDefault();

    private static AppUser ToUser(AuthenticationResult result)
    {
        // The name falls back from the "name" claim to the username, then to "Account". For
        // example, a result with no name claim and username "x@y" gets the name "x@y".
        string? name = result.ClaimsPrincipal?.FindFirst("name")?.Value ?? result.Account?.Username ?? "Account";
        // The Id falls back from the home account identifier to UniqueId, then to the name.
        // Because it is stored as _accountId and later passed to GetAccountAsync, only the first
        // form finds an account again.
        return new AppUser(
            result.Account?.HomeAccountId?.Identifier ?? result.UniqueId ?? name,
            name,
            result.Account?.Username,
            CloudProvider.Microsoft);
    }

    private static void EnablePersistentCache(ITokenCache cache, string path, ProtectedTokenFile file)
    {
        // Before each cache access, the file is read and merged into the in-memory cache without
        // clearing it. A null read leaves the cache as it is.
        cache.SetBeforeAccess(args =>
        {
            byte[]? data = file.Read(path);
            if (data is not null) args.TokenCache.DeserializeMsalV3(data, shouldClearExistingCache: false);
        });
        cache.SetAfterAccess(args =>
        {
            // The file is written only when MSAL reports a change, so reads alone never rewrite
            // it.
            if (!args.HasStateChanged) return;
            file.Write(path, args.TokenCache.SerializeMsalV3());
        });
    }
}
