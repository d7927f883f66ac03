namespace TeldaRex.Application.Metals;

/// <summary>A specific purity of gold or silver: the metal, how it is labelled, and the security that
/// gets its price.</summary>
/// <param name="Metal">Which metal this purity belongs to.</param>
/// <param name="Code">The stable identifier: `24K`, `22K`, `18K`, `14K`, `9K`, `999`.</param>
/// <param name="Label">What the picker shows.</param>
/// <param name="Symbol">The symbol security a holding of this purity takes — one per purity.</param>
/// <param name="SecurityName">The display name of that security.</param>
public sealed record MetalPurity(Metal Metal, string Code, string Label, string Symbol, string SecurityName);

/// <summary>The purities the app knows how to price.</summary>
public static class MetalPurities
{
    public static readonly MetalPurity Gold24K = new(Metal.Gold, "24K", "24K · 999", "GOLD24K", "Gold 24K (per gram)");
    public static readonly MetalPurity Gold22K = new(Metal.Gold, "22K", "22K · 916", "GOLD22K", "Gold 22K (per gram)");
    public static readonly MetalPurity Gold18K = new(Metal.Gold, "18K", "18K · 750", "GOLD18K", "Gold 18K (per gram)");
    public static readonly MetalPurity Gold14K = new(Metal.Gold, "14K", "14K · 585", "GOLD14K", "Gold 14K (per gram)");
    public static readonly MetalPurity Gold9K = new(Metal.Gold, "9K", "9K · 375", "GOLD9K", "Gold 9K (per gram)");
    public static readonly MetalPurity Silver999 = new(Metal.Silver, "999", "Fine silver · 999", "SILVER999", "Silver 999 (per gram)");

    /// <summary>
    /// Order sets what the picker lists: gold from highest karat down, then silver.
    /// </summary>
    public static readonly IReadOnlyList<MetalPurity> All =
    [
        Gold24K, Gold22K, Gold18K, Gold14K, Gold9K, Silver999,
    ];

    /// <summary>
    /// Returns a new list each call, so callers may keep it without aliasing All.
    /// </summary>
    public static IReadOnlyList<MetalPurity> For(Metal metal) =>
        [.. All.Where(p => p.Metal == metal)];

    /// <summary>The purity a holding gets when nothing was picked: 24K gold and fine silver 999.</summary>
    public static MetalPurity Default(Metal metal) =>
        metal == Metal.Gold ? Gold24K : Silver999;

    /// <summary>Which purity owns this symbol, or `null` when none does.</summary>
    public static MetalPurity? BySymbol(string? symbol) =>
        All.FirstOrDefault(p => p.Symbol == symbol);

    /// <summary>The purity a stored `code` stands for, falling back to the metal's default when the code is
    /// missing or unknown rather than failing.</summary>
    public static MetalPurity Resolve(Metal metal, string? code) =>
        All.FirstOrDefault(p => p.Metal == metal && string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
            ?? Default(metal);
}
