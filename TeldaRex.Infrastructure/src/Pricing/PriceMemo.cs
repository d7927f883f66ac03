using System.Collections.Concurrent;

namespace TeldaRex.Infrastructure.Pricing;

/// <summary>
/// A tiny memo for the price client: one GET per key per window, not one per view.
/// Timestamped through <see cref="TimeProvider"/> so it is testable.
/// </summary>
public sealed class PriceMemo
{
    /// <summary>Live quotes and rates.</summary>
    public static readonly TimeSpan Live = TimeSpan.FromMinutes(3);
    /// <summary>Profiles, NAVs and dated FX rates, which settle daily.</summary>
    public static readonly TimeSpan Settled = TimeSpan.FromHours(6);

    private readonly TimeProvider clock;
    /// <summary>
    /// The value is boxed as object, so a key must always be read back with the type it was stored
    /// as or the cast throws.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset Expires, object Value)> _items = new();

    public PriceMemo(TimeProvider clock) => this.clock = clock;

    public bool TryGet<T>(string key, out T? value)
    {
        // Expired entries are never removed, only ignored and later overwritten by Set.
        if (_items.TryGetValue(key, out var hit) && hit.Expires > clock.GetUtcNow())
        {
            value = (T)hit.Value;
            return true;
        }

        value = default;
        return false;
    }

    public void Set<T>(string key, T value, TimeSpan life)
        => _items[key] = (clock.GetUtcNow() + life, value!);

    /// <summary>Forget everything: after a manual refresh the user expects to SEE fresh
    /// prices, not the memoised ones re-served.</summary>
    public void Clear() => _items.Clear();
}
