// Stand-in for the program's Price API server: the shape of its data file and the lookups on it.
using System.Text.Json;
using TeldaRex.Contracts;

namespace TeldaRex.PriceApi;

public sealed record Listing(string Symbol, string Name, string Exchange, string Market, string Currency, string? Isin,
    string? Sector, string? Industry, bool IsEtf, decimal Price, decimal? PreviousClose);

public sealed record Scheme(string SchemeCode, string SchemeName, string? IsinGrowth, decimal Nav, DateOnly Date);

/// <summary>One day's rates: rupees per one unit of each currency.</summary>
public sealed record FxDay(DateOnly Date, Dictionary<string, decimal> Inr);

public sealed record PriceData(string Source, DateTimeOffset AsOf, List<Listing> Listings, List<Scheme> Schemes,
    List<FxDay> Fx, List<GoldRateDto> Gold, List<SilverRateDto> Silver, SbiForexSheetDto SbiForex)
{
    public static PriceData Load(string path)
    {
        var data = JsonSerializer.Deserialize<PriceData>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException($"{path} holds no price data");
        // Series are served oldest first, so the last two entries are Latest and Previous.
        return data with
        {
            Fx = [.. data.Fx.OrderBy(d => d.Date).Select(d => d with { Inr = new(d.Inr, StringComparer.OrdinalIgnoreCase) })],
            Gold = [.. data.Gold.OrderBy(g => g.Date)],
            Silver = [.. data.Silver.OrderBy(s => s.Date)],
        };
    }

    public static bool Matches(string text, string query) => text.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>Units of <paramref name="to"/> per one <paramref name="from"/> from one day's rupee rates; null where either is unknown.</summary>
    public static FxRateDto? Rate(FxDay day, string from, string to)
        => PerInr(day, from) is { } f && PerInr(day, to) is { } t
            ? new FxRateDto(from.ToUpperInvariant(), to.ToUpperInvariant(), day.Date, Math.Round(f / t, 6))
            : null;

    private static decimal? PerInr(FxDay day, string code)
        => code.Equals("INR", StringComparison.OrdinalIgnoreCase) ? 1m : day.Inr.TryGetValue(code, out var rate) ? rate : null;
}
