using TeldaRex.Contracts;

namespace TeldaRex.Application.Metals;

/// <summary>A precious metal the app prices.</summary>
public enum Metal
{
    Gold,
    Silver,
}

/// <summary>The per-gram rate for one metal and where it came from.</summary>
/// <param name="PerGram">The rate itself; `0` means no rate is known.</param>
/// <param name="AsOf">The day the source says the rate applies to, or `null` when it reports none.</param>
/// <param name="IsStale"><c>true</c> when this value is the last one fetched rather than a fresh one.</param>
public sealed record MetalRate(Metal Metal, decimal PerGram, DateOnly? AsOf, bool IsStale)
{
    /// <summary>Whether anything is known; an unknown price is reported as zero, not a price of zero.</summary>
    public bool IsKnown => PerGram > 0m;
}

/// <summary>Today's gold and silver rates per gram.</summary>
public sealed record MetalRates(MetalRate Gold, MetalRate Silver)
{
    /// <summary>The rate of the given metal: `Gold` is the rate of pure 24K gold.</summary>
    public MetalRate For(Metal metal) => metal == Metal.Gold ? Gold : Silver;

    /// <summary>For a gold holding of the given purity, the rate of *that* purity as reported in
    /// `GoldByKarat` (zero when none was reported). Silver resolves the same way `For(Metal)` does.</summary>
    public MetalRate For(MetalPurity purity)
    {
        // Silver has one purity, so no per-purity lookup applies.
        if (purity.Metal == Metal.Silver)
        {
            return Silver;
        }

        // With no per-karat rates reported, gold of every purity reads zero, that is unknown,
        // rather than a price scaled from the 24K rate.
        decimal rate = GoldByKarat is { } karats
            ? purity.Code switch
            {
                "22K" => karats.Rate22K,
                "18K" => karats.Rate18K,
                "14K" => karats.Rate14K,
                "9K" => karats.Rate9K,
                _ => karats.Rate24K,
            }
            : 0m;

        // Keeps AsOf and IsStale from the gold rate and swaps in only the per-gram price.
        return Gold with { PerGram = rate };
    }

    /// <summary>Every karat's own per-gram rate, when the rate API reported them.</summary>
    public GoldRateDto? GoldByKarat { get; init; }
}
