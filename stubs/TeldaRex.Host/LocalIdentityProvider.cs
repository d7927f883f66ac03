// Stand-in for the Microsoft (MSAL) and Google sign-in providers, which are not rebuilt here: signs
// in the local users the host's settings list (LocalUser, then its numbered entries LocalUser:2, ...)
// as CloudProvider.Microsoft. Who is signed in on this device is a file of the data directory (one id
// a line). With the cloud drive stand-in's address set it hands each user an access token of their
// own; without it none, so sync reports offline.
using Microsoft.Extensions.Configuration;
using TeldaRex.Application.Identity;

namespace TeldaRex.Host;

public sealed class LocalIdentityProvider(IReadOnlyList<AppUser> users, string statePath, bool givesTokens) : ICloudIdentityProvider
{
    private AppUser? _current;

    /// <summary>LocalUser:Name/Email, then the numbered entries LocalUser:2:Name/Email, ... in order.</summary>
    public static IReadOnlyList<AppUser> Users(IConfigurationSection section) =>
    [
        User(section["Name"] ?? "Local User", section["Email"] ?? "local.user@teldarex.local"),
        .. section.GetChildren().Where(c => int.TryParse(c.Key, out _)).OrderBy(c => int.Parse(c.Key))
            .Select(c => User(c["Name"], c["Email"])),
    ];

    private static AppUser User(string? name, string? email) => new("local:" + email, name, email, CloudProvider.Microsoft);

    public CloudProvider Provider => CloudProvider.Microsoft;

    public bool IsConfigured => true;

    private string[] SignedIn => File.Exists(statePath) ? File.ReadAllLines(statePath) : [];

    public Task<AppUser?> TrySignInSilentAsync(string? accountId = null, CancellationToken ct = default)
    {
        var signedIn = SignedIn;
        _current = users.FirstOrDefault(u => signedIn.Contains(u.Id) && (accountId is null || accountId == u.Id));
        return Task.FromResult(_current);
    }

    /// <summary>The first listed user not yet signed in on this device; with none left, the first.</summary>
    public Task<AppUser> SignInInteractiveAsync(CancellationToken ct = default)
    {
        var signedIn = SignedIn;
        _current = users.FirstOrDefault(u => !signedIn.Contains(u.Id)) ?? users[0];
        File.WriteAllLines(statePath, signedIn.Append(_current.Id).Distinct());
        return Task.FromResult(_current);
    }

    public Task SignOutAsync(string? accountId = null, CancellationToken ct = default)
    {
        File.WriteAllLines(statePath, SignedIn.Where(id => accountId is not null && id != accountId));
        if (accountId is null || accountId == _current?.Id) _current = null;
        return Task.CompletedTask;
    }

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) =>
        Task.FromResult(givesTokens && _current is not null ? "local-access:" + _current.Id : null);
}
