namespace TeldaRex.App.Services;

/// <summary>
/// One outstanding route request rather than a history of them — nothing wants the trail,
/// only where the screen should go next.
/// </summary>
public sealed class PendingNavigation
{
    private readonly object _lock = new();
    private string? _route;

    public event Action? Changed;

    public void Set(string route)
    {
        // A blank route is ignored and leaves any earlier request in place.
        if (string.IsNullOrWhiteSpace(route))
            return;

        // A later Set overwrites an untaken route; only the newest destination survives. The
        // leading slash is dropped so routes are stored relative.
        lock (_lock)
            _route = route.TrimStart('/');

        // Raised outside the lock, so a handler that calls Take cannot deadlock.
        Changed?.Invoke();
    }

    /// <summary>Hands the route over and clears it, so it is delivered once.</summary>
    public string? Take()
    {
        lock (_lock)
        {
            var route = _route;
            _route = null;
            return route;
        }
    }
}
