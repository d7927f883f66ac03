using TeldaRex.Application.Identity;

namespace TeldaRex.Infrastructure.Identity;

/// <summary>
/// One-account cloud-identity router. Every operation targets the provider owning the
/// current account; the router only uses providers that report themselves configured.
/// Multi-account is data (the account registry); THE prohibited capability is MERGING two
/// accounts' data, never switching between owners' accounts.
/// </summary>
public sealed class CloudIdentityRouter(
    IEnumerable<ICloudIdentityProvider> providers,
    AccountRegistry registry,
    string legacyStatePath,
    TimeProvider? clock = null) : ICloudIdentityService
{
    /// <summary>
    /// Unconfigured providers are dropped once at construction, so Find never returns one; ordering
    /// by provider keeps AvailableProviders stable.
    /// </summary>
    private readonly IReadOnlyList<ICloudIdentityProvider> _providers =
        [.. providers.Where(p => p.IsConfigured).OrderBy(p => p.Provider)];

    private readonly AccountRegistry _registry = registry;

    // The pre-registry single-account record, a one-time fallback for an install
    // that predates the registry.
    private readonly string _legacyStatePath = legacyStatePath;

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    private ICloudIdentityProvider? _active;

    public CloudProvider? ActiveProvider => _active?.Provider;

    public IReadOnlyList<CloudProvider> AvailableProviders => [.. _providers.Select(p => p.Provider)];

    public IReadOnlyList<KnownAccount> Accounts => _registry.All;

    public KnownAccount? ActiveAccount => _registry.Active;

    /// <summary>
    /// Routes a cold start to the active account's owning provider, or (back-compat, first start
    /// after an upgrade from the single-account era) to the provider the legacy state file
    /// names. Success registers the account and promotes it active.
    /// </summary>
    public async Task<AppUser?> TrySignInSilentAsync(CancellationToken ct = default)
    {
        // Cleared first so every early return leaves no provider active and token calls answer
        // null.
        _active = null;

        if (_registry.Active is { } account)
        {
            // An account whose provider isn't ready in this build stays in the registry untouched;
            // the router never invokes a provider that isn't configured.
            if (Find(account.Provider) is not { } target)
            {
                return null;
            }

            // Pinned to the row's own account id, so a silent sign-in can never resolve to a
            // different account. A provider that no longer hands back the pinned account leaves
            // the row signed-out, never promoted.
            if (await target.TrySignInSilentAsync(account.Id, ct) is not { } built)
            {
                return null;
            }

            _active = target;
            _registry.Register(built, target.Provider, _clock.GetUtcNow());
            return built;
        }

        // No registry row. If the registry already holds accounts but none is active, the user
        // signed everything out: the cold start falls through to the empty-state sign-in surface
        // rather than silently resurrecting a signed-out account through the legacy path.
        if (_registry.All.Count > 0)
        {
            return null;
        }

        var preferred = ReadLegacyProvider();
        // A legacy file naming a configured provider narrows the attempt to that provider; without
        // one, a guess is made only when exactly one provider is configured, so an ambiguous
        // install never probes several providers in turn.
        IReadOnlyList<ICloudIdentityProvider> orderedProviders =
            preferred is { } legacy && Find(legacy) is { } legacyProvider
                ? [legacyProvider]
                : _providers.Count == 1 ? _providers : [];

        foreach (var provider in orderedProviders)
        {
            // A null account id lets the provider pick whatever cached account it holds, which is
            // acceptable only here, where the registry is empty.
            var built = await provider.TrySignInSilentAsync(null, ct);
            if (built is not null)
            {
                _active = provider;
                _registry.Register(built, provider.Provider, _clock.GetUtcNow());
                // The legacy file is removed only after the account is registered, so a failed
                // attempt keeps the fallback for the next start.
                ForgetLegacyProvider();
                return built;
            }
        }

        return null;
    }

    /// <summary>
    /// Interactive sign-in registers a (possibly second) account and promotes it active. Any signed
    /// in account is an owner: there is no ownership check here.
    /// </summary>
    public async Task<AppUser> SignInInteractiveAsync(CloudProvider provider, CancellationToken ct = default)
    {
        var target = Find(provider)
            ?? throw new InvalidOperationException($"{provider} sign-in isn't configured in this build.");
        var built = await target.SignInInteractiveAsync(ct);

        _active = target;
        // Registered even if the same account is already known; the registry decides whether this
        // adds a row or refreshes one.
        _registry.Register(built, provider, _clock.GetUtcNow());
        return built;
    }

    public void SwitchTo(string accountKey)
    {
        // The registry changes here and no provider stays active until the next sign-in pins the
        // new account, so token calls answer null rather than serving the previous account.
        _registry.SetActive(accountKey, _clock.GetUtcNow());
        _active = null;
    }

    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (_registry.Active is { } account)
        {
            // An account whose provider is not configured is still marked signed out locally, even
            // though no provider call is made.
            if (Find(account.Provider) is { } provider)
            {
                await provider.SignOutAsync(account.Id, ct);
            }

            // The row stays in the registry, only signed out, which is what later stops the legacy
            // path from bringing it back.
            _registry.MarkSignedOut(account.Key);
        }

        _active = null;
    }

    /// <summary>
    /// Access token from the active provider; null when no provider is active.
    /// </summary>
    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) =>
        _active?.GetAccessTokenAsync(ct) ?? Task.FromResult<string?>(null);

    public Task<string?> GetIdTokenAsync(CancellationToken ct = default) =>
        _active?.GetIdTokenAsync(ct) ?? Task.FromResult<string?>(null);

    private ICloudIdentityProvider? Find(CloudProvider provider) =>
        _providers.FirstOrDefault(p => p.Provider == provider);

    private CloudProvider? ReadLegacyProvider()
    {
        try
        {
            if (!File.Exists(_legacyStatePath)) return null;
            // Whitespace and a trailing newline are trimmed; any unreadable or unparsable content
            // counts as no legacy provider rather than failing startup.
            return Enum.TryParse<CloudProvider>(File.ReadAllText(_legacyStatePath).Trim(), out var provider)
                ? provider : null;
        }
        catch
        {
            return null;
        }
    }

    private void ForgetLegacyProvider()
    {
        try
        {
            if (File.Exists(_legacyStatePath)) File.Delete(_legacyStatePath);
        }
        catch
        {
            // Harmless: the registry is already the truth.
        }
    }
}
