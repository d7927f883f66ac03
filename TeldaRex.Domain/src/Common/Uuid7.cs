namespace TeldaRex.Domain.Common;

// Thread-safe UUIDv7: ms timestamp, then a 12-bit counter that is reset each
// millisecond and incremented on ties, so ids minted in the same millisecond
// are still strictly increasing.
public sealed partial class Uuid7
{
    /// <summary>
    /// One lock guards _lastMs and _counter together, so a timestamp and its counter are never
    /// mixed across threads.
    /// </summary>
    private readonly Lock _gate = new();
    private long _lastMs = long.MinValue;
    private int _counter;
    /// <summary>
    /// The largest value in 12 bits.
    /// </summary>
    private const int CounterMax = 4095;

    /// <summary>
    /// Every NewId call goes through this single instance, so ids from the whole process share one
    /// counter.
    /// </summary>
    private static readonly Uuid7 Shared = new();
    public static Guid NewId() => Shared.Next(DateTimeOffset.UtcNow);
}
