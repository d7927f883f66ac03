/*
 * Lots left after a replay and the gains realized, with totals for open quantity, cost basis and
 * unrealized gain.
 */
namespace TeldaRex.Domain.Services;

public sealed record LotReplayResult(
    IReadOnlyList<Lot> OpenLots,
    IReadOnlyList<RealizedGain> RealizedGains)
{
    public decimal OpenQuantity => OpenLots.Sum(l => l.Quantity);

    public decimal OpenCostBasis => OpenLots.Sum(l => l.Quantity * l.UnitCost);

    public decimal UnrealizedGain(decimal latestPrice) =>
        OpenLots.Sum(l => l.Quantity * (latestPrice - l.UnitCost));
}
