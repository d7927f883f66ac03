/*
 * Immutable snapshot of a portfolio's cost, market value, gains, optional return rate and
 * per-tax-year summaries.
 */
using TeldaRex.Domain.Services;

namespace TeldaRex.Application.Analytics;

public sealed record PortfolioSummary(
    decimal Invested,
    decimal MarketValue,
    decimal UnrealizedGain,
    decimal RealizedGainThisFy,
    double? Xirr,
    IReadOnlyList<TaxYearSummary> TaxYears
)
{
    /// <summary>
    /// False only when both Invested and MarketValue are zero or negative.
    /// </summary>
    public bool HasHoldings => Invested > 0 || MarketValue > 0;
}
