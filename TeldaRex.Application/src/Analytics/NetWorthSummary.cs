/*
 * Immutable records hold a net worth total, its split by asset class, a dated trend of values, and
 * optional per-account values.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Analytics;

public sealed record NetWorthSummary(
    decimal Total,
    IReadOnlyList<AssetClassSlice> ByAssetClass,
    IReadOnlyList<NetWorthPoint> Trend)
{
    /// <summary>
    /// Defaults to an empty dictionary, so a summary built without it still has a non-null map.
    /// </summary>
    public IReadOnlyDictionary<Guid, decimal> AccountValues { get; init; } = new Dictionary<Guid, decimal>();
    public decimal? LastMonthEnd { get; init; }
}

public sealed record AssetClassSlice(AssetClass AssetClass, decimal Value);

public sealed record NetWorthPoint(DateOnly AsOf, decimal Value);
