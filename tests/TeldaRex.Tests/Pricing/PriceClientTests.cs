/*
 * Runs the program's price and metal-rate clients, registered by AddPriceClient, against
 * PriceApiServer hosted in-process on a loopback port over a temporary copy of prices.json. Each
 * test starts its own server through StandIn and builds a TestApp whose IPriceApiEndpoint and
 * client point at that server. The tests cover lookups, searches, FX by date, gold and silver
 * rates, memoising across edits to the data file, and what calls return once the server has
 * stopped. The extern alias reaches the PriceApi assembly's TeldaRex.PriceApi namespace under its
 * own root.
 */
extern alias PriceApi;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TeldaRex.Application.Metals;
using TeldaRex.Application.Pricing;
using TeldaRex.Infrastructure;
using PriceApi::TeldaRex.PriceApi;

namespace TeldaRex.Tests.Pricing;

/// <summary>
/// The price job through the program's own PriceApiClient (AddPriceClient) against the Price API stand-in,
/// started in-process on a free loopback port over a copy of its shipped data file.
/// </summary>
public sealed class PriceClientTests
{
    [Fact]
    public async Task Quotes_profiles_and_navs_answer_known_keys_only()
    {
        await using var api = await StandIn.StartAsync();
        using var app = api.App();
        using var scope = app.Services.CreateScope();
        var prices = app.Get<IPriceClient>(scope);

        // Symbols match regardless of case and come back in upper case, so "aapl" returns AAPL.
        // The unknown NOPE.NS is left out and does not fail the call.
        var quotes = await prices.GetEquitiesAsync(["RELIANCE.NS", "aapl", "NOPE.NS"]);
        Assert.Equal(new[] { "AAPL", "RELIANCE.NS" }, quotes.Select(q => q.Symbol).Order());
        var reliance = quotes.Single(q => q.Symbol == "RELIANCE.NS");
        Assert.Equal(1548.3m, reliance.Price);
        Assert.Equal(1531.85m, reliance.PreviousClose);
        Assert.Equal("Technology", Assert.Single(await prices.GetProfilesAsync(["INFY.NS", "NOPE.NS"])).Sector);
        Assert.Equal(94.8123m, Assert.Single(await prices.GetNavsAsync(["122639", "999999"])).Nav);
    }

    [Fact]
    public async Task Searches_match_name_or_ticker_and_web_paths_answer_null()
    {
        await using var api = await StandIn.StartAsync();
        using var app = api.App();
        using var scope = app.Services.CreateScope();
        var prices = app.Get<IPriceClient>(scope);

        // Search matches on ticker or name and can be limited by a country code. "inf" with IN
        // finds one listing, "SOFT" alone finds one with its ISIN, and "soft" limited to IN finds
        // none.
        Assert.Equal(new[] { "INFY.NS" }, (await prices.SearchSecuritiesAsync("inf", "IN")).Select(l => l.Symbol));
        Assert.Equal("US5949181045", Assert.Single(await prices.SearchSecuritiesAsync("SOFT")).Isin);
        Assert.Empty(await prices.SearchSecuritiesAsync("soft", "IN"));
        Assert.Equal("122639", Assert.Single(await prices.SearchSchemesAsync("FLEXI")).SchemeCode);
        // The stand-in has no public-web upstream.
        Assert.Null(await prices.SearchWebAsync("gold price"));
        Assert.Null(await prices.FetchWebPageAsync("https://example.com/"));
    }

    [Fact]
    public async Task Fx_rate_takes_the_nearest_earlier_day_and_the_series_the_days_in_the_window()
    {
        await using var api = await StandIn.StartAsync();
        using var app = api.App();
        using var scope = app.Services.CreateScope();
        var prices = app.Get<IPriceClient>(scope);

        // 2026-12-13 is a Sunday: Friday 2026-12-11's rate answers.
        Assert.Equal(89.9864m, await prices.GetFxRateAsync("USD", "INR", new DateOnly(2026, 12, 13)));
        // A date with no earlier rate in the file gives null, and so does an unknown currency.
        Assert.Null(await prices.GetFxRateAsync("USD", "INR", new DateOnly(2026, 1, 1)));
        Assert.Null(await prices.GetFxRateAsync("XYZ", "INR"));
        var series = await prices.GetFxSeriesAsync("USD", "INR", new(2026, 12, 10), new(2026, 12, 14));
        // The series holds only days that have a rate inside the inclusive window. The two weekend
        // days between the 11th and the 14th are absent, and the last day is included.
        Assert.Equal(new DateOnly?[] { new(2026, 12, 10), new(2026, 12, 11), new(2026, 12, 14) }, series.Select(r => r.Date));
        Assert.Empty(await prices.GetFxSeriesAsync("XYZ", "INR", new(2026, 12, 10), new(2026, 12, 14)));
    }

    [Fact]
    public async Task Gold_and_silver_latest_and_previous_are_the_last_two_dates()
    {
        await using var api = await StandIn.StartAsync();
        using var app = api.App();
        using var scope = app.Services.CreateScope();
        var metals = app.Get<IMetalRateClient>(scope);

        var gold = await metals.GetGoldRatesAsync();
        // Latest and Previous are the last two dates in the file, so the weekend between them is
        // skipped.
        Assert.Equal((new DateOnly(2026, 12, 14), 13553m, 12424m), (gold!.Latest!.Date, gold.Latest.Rate24K, gold.Latest.Rate22K));
        Assert.Equal((new DateOnly(2026, 12, 11), 13645m), (gold.Previous!.Date, gold.Previous.Rate24K));
        var silver = await metals.GetSilverRatesAsync();
        Assert.Equal((187.11m, 186.43m), (silver!.Latest!.RatePerGram, silver.Previous!.RatePerGram));
        Assert.Equal(13553m, (await app.Get<IMetalService>(scope).GetRatesAsync()).Gold.PerGram);
    }

    [Fact]
    public async Task Quotes_stay_memoised_until_a_refresh_rereads_the_data_file()
    {
        await using var api = await StandIn.StartAsync();
        using var app = api.App();
        using var scope = app.Services.CreateScope();
        var prices = app.Get<IPriceClient>(scope);

        Assert.Equal(3412.6m, Assert.Single(await prices.GetEquitiesAsync(["TCS.NS"])).Price);
        // The edit replaces an exact JSON fragment. If the file's formatting differs, Replace
        // changes nothing and the later 3500 check fails.
        File.WriteAllText(api.DataPath, File.ReadAllText(api.DataPath).Replace("\"price\": 3412.6,", "\"price\": 3500.0,"));
        Assert.Equal(3412.6m, Assert.Single(await prices.GetEquitiesAsync(["TCS.NS"])).Price);

        var refresh = await prices.RefreshAsync();
        // RefreshAsync re-reads the file and must report 9 equities and 4 schemes for the shipped
        // data.
        Assert.Equal((9, 4), (refresh.EquitiesRefreshed, refresh.SchemesRefreshed));
        Assert.Equal(3500m, Assert.Single(await prices.GetEquitiesAsync(["TCS.NS"])).Price);
        var sbi = await prices.RefreshSbiForexAsync();
        Assert.Equal((new DateOnly(2026, 12, 14), 6), (sbi!.Date, sbi.Currencies));
    }

    [Fact]
    public async Task Server_down_gives_memoised_values_else_null_or_empty_never_an_exception()
    {
        // Not under await using: the server is disposed by hand partway through, so the later
        // calls reach a port with nothing listening.
        var api = await StandIn.StartAsync();
        using var app = api.App();
        using var scope = app.Services.CreateScope();
        var prices = app.Get<IPriceClient>(scope);
        var metals = app.Get<IMetalRateClient>(scope);
        var quote = Assert.Single(await prices.GetEquitiesAsync(["HDFCBANK.NS"]));
        var gold = await metals.GetGoldRatesAsync();

        await api.DisposeAsync();

        // The memoised HDFCBANK.NS quote still answers, and ITC.NS, never fetched, is dropped.
        // Gold was read earlier and returns the same instance, while silver was not read and gives
        // null.
        Assert.Equal(quote, Assert.Single(await prices.GetEquitiesAsync(["HDFCBANK.NS", "ITC.NS"])));
        Assert.Same(gold, await metals.GetGoldRatesAsync());
        Assert.Null(await metals.GetSilverRatesAsync());
        Assert.Empty(await prices.GetNavsAsync(["122639"]));
        Assert.Empty(await prices.SearchSecuritiesAsync("tcs"));
        Assert.Null(await prices.GetFxRateAsync("USD", "INR"));
        Assert.Empty(await prices.GetFxSeriesAsync("USD", "INR", new(2026, 12, 10), new(2026, 12, 14)));
        Assert.Null(await prices.RefreshAsync());
        Assert.Null(await prices.RefreshSbiForexAsync());
    }

    /// <summary>The stand-in on a free loopback port, serving a copy of its shipped data file.</summary>
    internal sealed class StandIn : IAsyncDisposable
    {
        /// <summary>
        /// Each StandIn gets its own temporary folder, so a test can edit prices.json without
        /// touching the shipped file or another test's copy.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("teldarex-prices-").FullName;
        private WebApplication server = null!;
        public string DataPath => Path.Combine(folder, "prices.json");
        public Uri Address { get; private set; } = null!;

        public static async Task<StandIn> StartAsync()
        {
            var api = new StandIn();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "prices.json"), api.DataPath);
            // Port 0 lets the operating system pick a free port, and the chosen address is read
            // back from Urls after start.
            api.server = PriceApiServer.Build(
                ["--urls", "http://127.0.0.1:0", "--data", api.DataPath, "--Logging:LogLevel:Default=Warning"]);
            await api.server.StartAsync();
            // The trailing slash makes relative request paths resolve beneath the base address
            // instead of replacing its last segment.
            api.Address = new Uri(api.server.Urls.Single() + "/");
            return api;
        }

        /// <summary>The program's registrations plus the price client, its endpoint pointing at the stand-in.</summary>
        public TestApp App() => new(s => s.AddSingleton<IPriceApiEndpoint>(new Endpoint(Address)).AddPriceClient(Address));

        public async ValueTask DisposeAsync()
        {
            // The server stops before the folder is deleted, because it reads the data file from
            // there.
            await server.DisposeAsync();
            Directory.Delete(folder, recursive: true);
        }

        /// <summary>
        /// Reports Local as the current environment, is configured only for Local, and gives the
        /// server's address as the base.
        /// </summary>
        private sealed class Endpoint(Uri address) : IPriceApiEndpoint
        {
            public PriceApiEnvironment Current => PriceApiEnvironment.Local;
            public Uri BaseAddress => address;
            public bool IsConfigured(PriceApiEnvironment environment) => environment == PriceApiEnvironment.Local;
        }
    }
}
