using TeldaRex.Domain.Enums;

namespace TeldaRex.App.Services;

/// <summary>
/// Graph colours that resolve against the active theme.
/// The colours are passed as var(--…) strings so each theme supplies its own swatches.
/// </summary>
public static class Palette
{
    /// <summary>
    /// FixedIncome and Cash share chart-8, so those two are not told apart by colour alone.
    /// </summary>
    public static string ForAssetClass(AssetClass assetClass) => assetClass switch
    {
        AssetClass.MutualFund => "var(--chart-1)",
        AssetClass.EquityIndia => "var(--chart-5)",
        AssetClass.EquityInternational => "var(--chart-3)",
        AssetClass.FixedIncome => "var(--chart-8)",
        AssetClass.Other => "var(--chart-6)",
        AssetClass.DigitalGold => "var(--brand-700)",
        AssetClass.Bullion => "var(--gold-400)",
        AssetClass.DigitalSilver => "var(--gold-300)",
        AssetClass.Cash => "var(--chart-8)",
        _ => "var(--text-muted)",
    };

    /// <summary>A categorical ramp for series that are unrelated (spending categories).</summary>
    public static readonly string[] Series =
    [
        "var(--chart-1)",
        "var(--chart-2)",
        "var(--chart-3)",
        "var(--chart-4)",
        "var(--chart-5)",
        "var(--chart-6)",
        "var(--chart-7)",
        "var(--chart-8)",
    ];

    /// <summary>
    /// Stable per-name colour, so a category is the same colour on every chart
    /// regardless of which other categories happen to be in view. Case- and
    /// whitespace-insensitive so the same category from filters and transactions matches.
    /// </summary>
    public static string ForCategory(string? name)
    {
        // A blank name always takes the last swatch, so uncategorised items share one colour.
        if (string.IsNullOrWhiteSpace(name))
            return Series[^1];

        // A 31-multiplier string hash over the trimmed, lower-cased name. The & 0x7FFFFFFF after
        // each step keeps it non-negative, so the modulo below is always a valid index.
        var hash = 0;
        foreach (var c in name.Trim().ToLowerInvariant())
            hash = unchecked((hash * 31) + c) & 0x7FFFFFFF;

        // With 8 swatches, names whose hashes share a value mod 8 share a colour; the colours are
        // stable, not unique.
        return Series[hash % Series.Length];
    }
}
