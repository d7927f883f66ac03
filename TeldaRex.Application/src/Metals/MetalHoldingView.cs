using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Metals;

/// <summary>A holding's bought-and-held quantity of one purity at the current rate.</summary>
public sealed record MetalPurityHolding(MetalPurity Purity, decimal Grams,
    decimal InvestedInr, decimal MarketValueInr, MetalRate Rate);

/// <summary>A holding (one account + metal) with live valuation.</summary>
public sealed record MetalHoldingView(
    Guid AccountId, string AccountName, Metal Metal,
    decimal Grams, decimal InvestedInr, decimal MarketValueInr,
    MetalRate Rate, decimal RealizedInr)
{
    /// <summary>Held quantity broken down by purity, each valued at the
    /// current rate. Empty unless a breakdown is supplied.</summary>
    public IReadOnlyList<MetalPurityHolding> Purities { get; init; }
        = Array.Empty<MetalPurityHolding>();

    /// <summary>
    /// Positive means a paper gain. Example: invested 50,000 and market value 56,000 gives 6,000.
    /// </summary>
    public decimal UnrealizedInr => MarketValueInr - InvestedInr;
    /// <summary>
    /// Zero grams yields 0 instead of dividing by zero. Example: 60,000 over 10 g is 6,000 per
    /// gram.
    /// </summary>
    public decimal AverageCostPerGram => Grams > 0 ? InvestedInr / Grams : 0m;
    /// <summary>
    /// Null rather than zero when nothing is invested, so a missing ratio is distinguishable from
    /// no gain.
    /// </summary>
    public decimal? GainFraction => InvestedInr > 0 ? UnrealizedInr / InvestedInr : null;
    public bool HasRealized => RealizedInr != 0m;
}
