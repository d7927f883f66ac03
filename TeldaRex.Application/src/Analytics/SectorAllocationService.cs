namespace TeldaRex.Application.Analytics;

using TeldaRex.Domain.Enums;

/// <summary>
/// Net-worth split by sector from the holding snapshot. Mutual funds and ETFs each roll up into
/// one bucket of their own; other holdings go by their reported sector, else the remainder bucket.
/// </summary>
public sealed class SectorAllocationService(EquityQueryService equity)
{
    /// <summary>The bucket for holdings with no sector to report.</summary>
    public const string OtherSectors = "Other Sectors";

    private const string Etf = "ETF";
    private const string MutualFunds = "Mutual Funds";
    private const int NamedSlices = 6;

    /// <summary>
    /// Value-ranked slices in INR; with more than seven slices, everything past the first six
    /// collapses into <see cref="OtherSectors"/>, which always sorts last.
    /// </summary>
    public async Task<SectorAllocation> GetAsync(
        Guid householdId,
        EquityMarket market = EquityMarket.All,
        CancellationToken ct = default)
    {
        // Zero and negative values are dropped before grouping, so no slice carries a non-positive
        // total and the total below matches the slice sum.
        List<HoldingView> holdings = [.. (await equity.GetHoldingsAsync(householdId, ct))
            .Where(h => h.MarketValueInr > 0 && (market == EquityMarket.All || MarketOf(h.Currency) == market))];
        if (holdings.Count == 0)
        {
            // An empty result keeps the requested market, and IsEmpty reports true for it.
            return new(market, 0, []);
        }

        List<SectorSlice> ranked = [.. holdings
            .GroupBy(SectorOf)
            .Select(g => new SectorSlice(g.Key, g.Sum(h => h.MarketValueInr), g.Count()))
            .OrderByDescending(s => s.ValueInr)];

        // A seventh slice is kept as is rather than pooled alone, so pooling only happens at eight
        // or more; e.g. nine slices give six named plus one pool of the last three.
        List<SectorSlice> slices = ranked.Count <= NamedSlices + 1
            ? ranked
            : [.. ranked.Take(NamedSlices), Pool(ranked.Skip(NamedSlices))];

        // Recomputed from the actual list rather than incrementally, so a future re-rank cannot
        // leave "Other Sectors" buried mid-list.
        List<SectorSlice> ordered = [.. slices.Where(s => !s.IsOther), .. slices.Where(s => s.IsOther)];

        // Total comes from the filtered holdings, so shares from ShareOf add up to one across the
        // slices.
        return new(market, holdings.Sum(h => h.MarketValueInr), ordered);
    }

    /// <summary>
    /// The tail may itself hold an "Other Sectors" group from SectorOf; it merges into the pool, so
    /// the remainder appears at most once.
    /// </summary>
    private static SectorSlice Pool(IEnumerable<SectorSlice> tail)
    {
        List<SectorSlice> pooled = [.. tail];
        return new(OtherSectors, pooled.Sum(r => r.ValueInr), pooled.Sum(r => r.Holdings));
    }

    /// <summary>
    /// Funds and ETFs bucket by kind before sector is consulted, so a reported sector on them is
    /// ignored.
    /// </summary>
    private static string SectorOf(HoldingView h) => h.Kind switch
    {
        SecurityKind.MutualFund => MutualFunds,
        SecurityKind.Etf => Etf,
        _ => string.IsNullOrWhiteSpace(h.Sector) ? OtherSectors : h.Sector!,
    };

    /// <summary>
    /// A holding's own currency names its market: INR is India, anything else is International.
    /// </summary>
    private static EquityMarket MarketOf(string currency)
        => string.Equals(currency, "INR", StringComparison.OrdinalIgnoreCase) ? EquityMarket.India : EquityMarket.International;
}

/// <summary>One slice of the split — a named sector, or the pooled remainder.</summary>
public sealed record SectorSlice(string Sector, decimal ValueInr, int Holdings)
{
    /// <summary>True for the remainder slice, which sorts after every named one.</summary>
    public bool IsOther => Sector == SectorAllocationService.OtherSectors;
}

/// <summary>The household's equity split by sector, value-ranked.</summary>
public sealed record SectorAllocation(
    EquityMarket Market, decimal TotalInr, IReadOnlyList<SectorSlice> Slices)
{
    /// <summary>True when the market holds nothing to split.</summary>
    public bool IsEmpty => Slices.Count == 0 || TotalInr <= 0;

    /// <summary>A slice's share of <see cref="TotalInr"/>.</summary>
    public double ShareOf(SectorSlice slice) => TotalInr > 0 ? (double)(slice.ValueInr / TotalInr) : 0d;
}
