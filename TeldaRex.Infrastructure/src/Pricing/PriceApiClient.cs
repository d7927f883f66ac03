/*
 * Fetches metal rates, equity quotes, security profiles, fund NAVs, FX rates and search results
 * from the price service, answering from a shared PriceMemo where it can. Gold, silver and FX
 * rates each use one memo key. The batched lookups go through PerKeyAsync, which serves known keys
 * from the memo and sends only the missing ones in a single request. Entries are keyed by kind
 * plus the upper-cased key and live for either PriceMemo.Live or PriceMemo.Settled. RefreshAsync
 * empties the memo after a successful service refresh, and most failures come back as null, an
 * empty list or the already-memoised part instead of throwing.
 */
using System.Net.Http.Json;
using TeldaRex.Application.Pricing;
using TeldaRex.Contracts;

namespace TeldaRex.Infrastructure.Pricing;

public sealed class PriceApiClient : IPriceClient, IMetalRateClient
{
    private readonly HttpClient http;
    /// <summary>
    /// Shared across calls, with keys prefixed by kind (gold, quote, profile, nav, fx), so
    /// different lookups for the same symbol never collide.
    /// </summary>
    private readonly PriceMemo memo;

    public PriceApiClient(HttpClient http, PriceMemo memo)
    {
        this.http = http;
        this.memo = memo;
    }

    public Task<GoldRatesDto?> GetGoldRatesAsync(CancellationToken ct = default)
        => OneAsync<GoldRatesDto>("gold", "api/gold", PriceMemo.Live, ct);

    public Task<SilverRatesDto?> GetSilverRatesAsync(CancellationToken ct = default)
        => OneAsync<SilverRatesDto>("silver", "api/silver", PriceMemo.Live, ct);

    public Task<IReadOnlyList<EquityQuoteDto>> GetEquitiesAsync(IReadOnlyCollection<string> symbols, CancellationToken ct = default)
        => PerKeyAsync<EquityQuoteDto>(
            "quote",
            symbols,
            q => q.Symbol,
            csv => $"api/prices/equity?symbols={csv}",
            PriceMemo.Live,
            ct);

    /// <summary>
    /// The sequence is materialised only when it is not already a collection, so PerKeyAsync can
    /// read Count and enumerate it without re-running a lazy query.
    /// </summary>
    public Task<IReadOnlyList<SecurityProfileDto>> GetProfilesAsync(IEnumerable<string> symbols, CancellationToken ct = default)
        => PerKeyAsync<SecurityProfileDto>(
            "profile",
            symbols as IReadOnlyCollection<string> ?? symbols.ToList(),
            p => p.Symbol,
            csv => $"api/prices/profile?symbols={csv}",
            PriceMemo.Settled,
            ct);

    public Task<IReadOnlyList<MfNavDto>> GetNavsAsync(IReadOnlyCollection<string> schemeCodes, CancellationToken ct = default)
        => PerKeyAsync<MfNavDto>(
            "nav",
            schemeCodes,
            n => n.SchemeCode,
            csv => $"api/prices/mf?schemeCodes={csv}",
            PriceMemo.Settled,
            ct);

    public Task<IReadOnlyList<MfSchemeDto>> SearchSchemesAsync(string query, CancellationToken ct = default)
        => GetOrEmptyAsync<MfSchemeDto>($"api/prices/mf/search?q={Uri.EscapeDataString(query)}", ct);

    public Task<IReadOnlyList<SecurityListingDto>> SearchSecuritiesAsync(string query, string? market = null, CancellationToken ct = default)
        => GetOrEmptyAsync<SecurityListingDto>(
            $"api/securities/search?q={Uri.EscapeDataString(query)}" + (market == null ? "" : $"&market={Uri.EscapeDataString(market)}"),
            ct);

    public async Task<RefreshResultDto?> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await http.PostAsync("api/prices/refresh", content: null, ct);
            response.EnsureSuccessStatusCode();
            // The memo is cleared only after a success status, so a failed refresh keeps serving
            // the memoised prices.
            memo.Clear();
            return await response.Content.ReadFromJsonAsync<RefreshResultDto>(ct);
        }
        catch
        {
            return null;
        }
    }

    // Asks the service to refresh its forex rates now. Null on failure.
    public async Task<SbiForexRefreshDto?> RefreshSbiForexAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await http.PostAsync("api/sbi-forex/refresh", content: null, ct);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<SbiForexRefreshDto>(ct)
                : null;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public async Task<decimal?> GetFxRateAsync(
        string from, string to, DateOnly? date = null, CancellationToken ct = default)
    {
        // The same currency needs no lookup, and the check ignores case, so usd to USD returns 1.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return 1m;

        // For example, an undated usd-to-inr request gives fx:USD:INR: with an empty date part,
        // which keeps it apart from a dated lookup whose key ends in the yyyy-MM-dd date.
        var key = $"fx:{from.ToUpperInvariant()}:{to.ToUpperInvariant()}:{date:yyyy-MM-dd}";
        if (memo.TryGet<decimal?>(key, out var cached) && cached.HasValue) return cached;
        try
        {
            var path = "api/fx/rate?from=" + from + "&to=" + to + (date is { } d ? $"&date={d:yyyy-MM-dd}" : "");
            var dto = await http.GetFromJsonAsync<FxRateDto>(path, ct);
            // Only a non-null rate is stored: undated rates get the Live window and dated ones the
            // Settled window. A null answer is fetched again on the next call.
            if (dto?.Rate is { } rate)
                memo.Set<decimal?>(key, rate, date is null ? PriceMemo.Live : PriceMemo.Settled);
            return dto?.Rate;
        }
        catch { return null; }
    }

    // Not memoised.
    public async Task<IReadOnlyList<FxRateDto>> GetFxSeriesAsync(
        string from, string to, DateOnly start, DateOnly end, CancellationToken ct = default)
    {
        // Identity series: no round trip.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return [];
        return await GetOrEmptyAsync<FxRateDto>(
            $"api/fx/series?from={from}&to={to}&start={start:yyyy-MM-dd}&end={end:yyyy-MM-dd}", ct);
    }

    // Not memoised: both go through the service, so nothing is fetched from the app.
    public Task<WebSearchDto?> SearchWebAsync(string query, int count = 5, CancellationToken ct = default)
        => GetOrNullAsync<WebSearchDto>($"api/search?q={Uri.EscapeDataString(query)}&count={count}", ct);

    public Task<WebPageDto?> FetchWebPageAsync(string url, CancellationToken ct = default)
        => GetOrNullAsync<WebPageDto>($"api/fetch?url={Uri.EscapeDataString(url)}", ct);

    /// <summary>Nullable single GET — a failure stays null.</summary>
    private async Task<T?> GetOrNullAsync<T>(string path, CancellationToken ct) where T : class
    {
        // Only network, timeout or cancellation, and JSON errors become null; any other exception
        // reaches the caller.
        try
        {
            using var response = await http.GetAsync(path, ct);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<T>(ct)
                : null;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private async Task<T?> OneAsync<T>(string key, string path, TimeSpan life, CancellationToken ct) where T : class
    {
        // A memoised null counts as a miss here, although this method itself only stores non-null
        // values.
        if (memo.TryGet<T>(key, out var cached) && cached != null)
            return cached;

        try
        {
            var value = await http.GetFromJsonAsync<T>(path, ct);
            if (value != null)
                memo.Set(key, value, life);
            return value;
        }
        catch
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<T>> PerKeyAsync<T>(
        string kind,
        IReadOnlyCollection<string> keys,
        Func<T, string> keyOf,
        Func<string, string> path,
        TimeSpan life,
        CancellationToken ct) where T : class
    {
        if (keys.Count == 0)
            return [];

        var found = new List<T>();
        var missing = new List<string>();
        // Blank keys are dropped and case-only duplicates collapse to their first spelling, so
        // INFY, infy and TCS ask about just two keys.
        foreach (var k in keys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (memo.TryGet<T>($"{kind}:{k.ToUpperInvariant()}", out var cached))
            {
                // A hit holding null is a remembered absence: the key is neither returned nor
                // requested again until its entry expires.
                if (cached != null) found.Add(cached);
            }
            else
            {
                missing.Add(k);
            }
        }

        if (missing.Count == 0)
            return found;

        List<T> fetched;
        try
        {
            // All misses go in one request, joined with commas and escaped as a whole, so
            // TCS,WIPRO is sent as TCS%2CWIPRO.
            fetched = await http.GetFromJsonAsync<List<T>>(path(Uri.EscapeDataString(string.Join(',', missing))), ct) ?? [];
        }
        catch
        {
            // On failure only the memoised part is returned and nothing is stored, so the misses
            // are retried on the next call.
            return found;
        }

        // Remember what was asked for, found or not, so an unknown symbol cannot miss
        // (and have the service call its data provider) on the next call as well.
        var byKey = fetched.GroupBy(keyOf, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Each requested key is stored upper-cased under its kind, holding null when the service
        // returned no item for it.
        foreach (var k in missing)
            memo.Set($"{kind}:{k.ToUpperInvariant()}", byKey.GetValueOrDefault(k), life);

        // Every fetched item is returned, including any duplicate the service sent for one key,
        // while only the first item per key is memoised.
        found.AddRange(fetched);
        return found;
    }

    private async Task<IReadOnlyList<T>> GetOrEmptyAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            // A null body and any exception both give an empty list.
            return await http.GetFromJsonAsync<List<T>>(path, ct) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
