namespace TeldaRex.App.Services;

/// <summary>
/// A small typed preferences store over the platform's preferences.
/// </summary>
public static class PreferenceStore
{
    /// <summary>One shared store everywhere, so every reader sees the same values.</summary>
    public static string? SharedName => null;

    /// <summary>
    /// Every read and write passes a null store name, so all callers share the platform's default
    /// preferences.
    /// </summary>
    public static T Get<T>(string key, T defaultValue) => AppPlatform.Current.GetPreference(key, defaultValue, SharedName);

    public static void Set<T>(string key, T value) => AppPlatform.Current.SetPreference(key, value, SharedName);

    public static void Remove(string key) => AppPlatform.Current.RemovePreference(key, SharedName);
}
