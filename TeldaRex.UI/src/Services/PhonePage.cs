namespace TeldaRex.App.Services;

/// <summary>
/// One section of the app as it appears in the phone's bottom bar and its Menu.
/// </summary>
public sealed record PhonePage(string Key, string Label, string Href, string Icon, string[] Routes);
