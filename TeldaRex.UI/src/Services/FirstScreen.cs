namespace TeldaRex.App.Services;

/// <summary>
/// Signals the app's first real frame.  Fired exactly once.
/// </summary>
public static class FirstScreen
{
    private static int _shown;

    /// <summary>
    /// Raised once, on the thread that calls <see cref="MarkShown"/>.
    /// </summary>
    public static event Action? Shown;

    /// <summary>Whether the first real frame has been handed to the user yet.</summary>
    public static bool IsShown => Volatile.Read(ref _shown) == 1;

    public static void MarkShown()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and raises Shown;
        // later or concurrent callers return without raising it.
        if (Interlocked.Exchange(ref _shown, 1) != 0) return;
        Shown?.Invoke();
    }
}
