namespace TeldaRex.Application.Identity;

/// <summary>The signed-in user's identity.</summary>
public sealed record AppUser(string Id, string? DisplayName, string? Email, CloudProvider? Provider = null);

/// <summary>How a person reads back as one: the name the sign-in gave them, cut at the '@' when
/// that name is an e-mail address.</summary>
public static class AppUserNaming
{
    /// <summary>The greeting name for a user, or null when the identity has no display name.</summary>
    public static string? PreferredName(this AppUser? user)
    {
        // The name is trimmed before testing, so a display name of only spaces counts as no name.
        var name = user?.DisplayName?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return null;

        return name.IndexOf('@') is > 0 and var at ? name[..at] : name;
    }
}
