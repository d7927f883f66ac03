namespace TeldaRex.App.Services;

/// <summary>
/// The account data folder this process opened at launch. A process holds one account's database
/// for its lifetime; switching to an account in another folder needs a relaunch. Preference keys
/// carry the folder's prefix, so each account keeps its own sync state and data mode.
/// </summary>
public static class AccountScope
{
    private static string? _folder;

    /// <summary>Empty until <see cref="Open"/>; then the folder's name and a dot.</summary>
    public static string PreferencePrefix { get; private set; } = "";

    /// <summary>Called once by the host, before anything reads preferences.</summary>
    public static void Open(string folder)
    {
        _folder = Path.GetFullPath(folder);
        PreferencePrefix = Path.GetFileName(_folder.TrimEnd(Path.DirectorySeparatorChar)) + ".";
    }

    public static bool IsOpen(string folder) =>
        _folder is not null && string.Equals(Path.GetFullPath(folder), _folder, StringComparison.Ordinal);
}
