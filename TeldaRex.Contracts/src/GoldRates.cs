namespace TeldaRex.Contracts;

/// <summary>One gold rate observation, with rates per purity.</summary>
public sealed record GoldRateDto(
    DateOnly Date,
    decimal Rate24K,
    decimal Rate22K,
    decimal Rate18K,
    decimal Rate14K,
    decimal Rate9K);

/// <summary>Gold rate series plus the freshness signal (Source/AsOf/IsStale).</summary>
public sealed record GoldRatesDto(
    string Source,
    DateTimeOffset AsOf,
    bool IsStale,
    IReadOnlyList<GoldRateDto> Series)
{
    /// <summary>
    /// Series is read as ordered oldest to newest, so the last entry is the latest; null when the
    /// series is empty.
    /// </summary>
    public GoldRateDto? Latest => Series.Count > 0 ? Series[^1] : null;
    /// <summary>
    /// Needs at least two entries; a single reading gives a Latest but no Previous.
    /// </summary>
    public GoldRateDto? Previous => Series.Count > 1 ? Series[^2] : null;
}
