namespace TeldaRex.Application.Identity;

/// <summary>
/// A saved account of a cloud provider, signed in or not.
/// </summary>
public sealed record KnownAccount(
    string Key, CloudProvider Provider, string Id,
    string DisplayName, string Email, string Folder,
    bool SignedIn, DateTimeOffset LastUsedUtc);
