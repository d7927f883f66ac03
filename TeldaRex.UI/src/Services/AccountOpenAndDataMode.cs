namespace TeldaRex.App.Services;

public enum AccountOpen
{
    /// <summary>
    /// The account is opened in the running app without a restart.
    /// </summary>
    Here,

    /// <summary>
    /// The app is restarting to open the account.
    /// </summary>
    Restarting,

    /// <summary>
    /// The user must reopen the app to finish opening it.
    /// </summary>
    ReopenToFinish,
}

/// <summary>
/// Whether the app is showing the real household's data or the demo dataset.
/// </summary>
public enum DataMode
{
    Actual,
    Demo,
}
