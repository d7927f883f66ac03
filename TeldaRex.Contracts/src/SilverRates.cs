/*
 * Holds a dated silver price-per-gram series with its source, as-of time and staleness flag.
 */
namespace TeldaRex.Contracts;

public sealed record SilverRateDto(DateOnly Date, decimal RatePerGram);

public sealed record SilverRatesDto(
    string Source,
    DateTimeOffset AsOf,
    bool IsStale,
    IReadOnlyList<SilverRateDto> Series)
{
    /// <summary>
    /// Takes the final entry, or null on an empty series; Previous below needs at least two
    /// entries.
    /// </summary>
    public SilverRateDto? Latest => Series.Count > 0 ? Series[^1] : null;
    public SilverRateDto? Previous => Series.Count > 1 ? Series[^2] : null;
}
