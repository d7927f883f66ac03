// Stand-in for the program's Price API server: builds the app and maps every path that TeldaRex.Infrastructure's
// PriceApiClient calls, each a lookup on the loaded data file.
using TeldaRex.Contracts;

namespace TeldaRex.PriceApi;

public static class PriceApiServer
{
    /// <summary>The Local address of IPriceApiEndpoint (TeldaRex.Application Pricing), used when --urls is not given.</summary>
    public const string LocalAddress = "http://127.0.0.1:8765";

    /// <summary>--urls binds the address; --data (or configuration "data") names the data file, default data/prices.json beside the app.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(LocalAddress);
        var path = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data", "prices.json");
        var data = PriceData.Load(path);
        var app = builder.Build();

        string[] Csv(string? csv) => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IEnumerable<Listing> Listed(string? csv) => data.Listings.Where(l => Csv(csv).Contains(l.Symbol, StringComparer.OrdinalIgnoreCase));

        app.MapGet("/api/gold", () => new GoldRatesDto(data.Source, data.AsOf, false, data.Gold));
        app.MapGet("/api/silver", () => new SilverRatesDto(data.Source, data.AsOf, false, data.Silver));
        app.MapGet("/api/prices/equity", (string? symbols) => Listed(symbols)
            .Select(l => new EquityQuoteDto(l.Symbol, l.Price, l.Currency, l.PreviousClose, data.AsOf, data.Source, false)));
        app.MapGet("/api/prices/profile", (string? symbols) => Listed(symbols)
            .Select(l => new SecurityProfileDto(l.Symbol, l.Sector, l.Industry, data.AsOf, false)));
        app.MapGet("/api/prices/mf", (string? schemeCodes) => data.Schemes
            .Where(s => Csv(schemeCodes).Contains(s.SchemeCode, StringComparer.OrdinalIgnoreCase))
            .Select(s => new MfNavDto(s.SchemeCode, s.SchemeName, s.Nav, s.Date, false)));
        app.MapGet("/api/prices/mf/search", (string q) => data.Schemes
            .Where(s => PriceData.Matches(s.SchemeName, q) || PriceData.Matches(s.SchemeCode, q))
            .Select(s => new MfSchemeDto(s.SchemeCode, s.SchemeName, s.IsinGrowth)));
        app.MapGet("/api/securities/search", (string q, string? market) => data.Listings
            .Where(l => (PriceData.Matches(l.Name, q) || PriceData.Matches(l.Symbol, q))
                        && (market is null || l.Market.Equals(market, StringComparison.OrdinalIgnoreCase)))
            .Select(l => new SecurityListingDto(l.Symbol, l.Name, l.Exchange, l.Market, l.Currency, l.Isin, l.IsEtf)));

        // Refreshing re-reads the data file; a file that no longer reads leaves the old data and answers 500.
        app.MapPost("/api/prices/refresh", () =>
        {
            data = PriceData.Load(path);
            return new RefreshResultDto(data.Listings.Count, data.Schemes.Count, DateTimeOffset.UtcNow);
        });
        app.MapPost("/api/sbi-forex/refresh", () =>
        {
            data = PriceData.Load(path);
            return new SbiForexRefreshDto(data.SbiForex.Date, data.SbiForex.PublishedAt, data.SbiForex.Rates.Count, Saved: true);
        });

        // The day's rate or the nearest earlier day's; without a date, the latest. Unknown pair or no such day: 404.
        app.MapGet("/api/fx/rate", (string from, string to, DateOnly? date) =>
            data.Fx.LastOrDefault(d => date is null || d.Date <= date) is { } day && PriceData.Rate(day, from, to) is { } rate
                ? Results.Ok(rate)
                : Results.NotFound());
        app.MapGet("/api/fx/series", (string from, string to, DateOnly start, DateOnly end) => data.Fx
            .Where(d => d.Date >= start && d.Date <= end)
            .Select(d => PriceData.Rate(d, from, to))
            .OfType<FxRateDto>());

        // Their upstream is the public web, which this stand-in does not have: 404, read by the client as null.
        app.MapGet("/api/search", () => Results.NotFound());
        app.MapGet("/api/fetch", () => Results.NotFound());
        return app;
    }
}
