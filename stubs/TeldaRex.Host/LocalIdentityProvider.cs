// Stand-in for the Microsoft (MSAL) and Google sign-in providers, which are not rebuilt here: signs
// in one local user, named by the host's settings, as CloudProvider.Microsoft. Its signed-in state is
// a file of the data directory; it gives no drive access (no token), so sync reports offline.
using TeldaRex.Application.Identity;

namespace TeldaRex.Host;

public sealed class LocalIdentityProvider(string name, string email, string statePath) : ICloudIdentityProvider
{
    private readonly AppUser _user = new("local:" + email, name, email, CloudProvider.Microsoft);

    public CloudProvider Provider => CloudProvider.Microsoft;

    public bool IsConfigured => true;

    private bool SignedIn => File.Exists(statePath) && File.ReadAllText(statePath) == _user.Id;

    public Task<AppUser?> TrySignInSilentAsync(string? accountId = null, CancellationToken ct = default) =>
        Task.FromResult(SignedIn && (accountId is null || accountId == _user.Id) ? _user : null);

    public Task<AppUser> SignInInteractiveAsync(CancellationToken ct = default)
    {
        File.WriteAllText(statePath, _user.Id);
        return Task.FromResult(_user);
    }

    public Task SignOutAsync(string? accountId = null, CancellationToken ct = default)
    {
        if (accountId is null || accountId == _user.Id) File.Delete(statePath);
        return Task.CompletedTask;
    }

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
