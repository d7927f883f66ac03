using TeldaRex.Contracts;

namespace TeldaRex.Application.Pricing;

/// <summary>
/// Where the live prices come from — an application-layer abstraction with the same contracts as
/// the service paths it calls, so the app can ask on the device rather than the homeserver.
/// The device implementation hits Yahoo's chart API and AMFI's NAV file directly; the homeserver
/// keeps its <c>Yahoo</c>/<c>Amfi</c> clients, which this interface is shaped from.
/// </summary>
public interface IPriceClient
{
    /// <summary>Latest cached equity quotes for the symbols — no upstream call. Unknown symbols are simply absent.</summary>
    Task<IReadOnlyList<EquityQuoteDto>> GetEquitiesAsync(IReadOnlyCollection<string> symbols, CancellationToken ct = default);

    /// <summary>Latest cached NAVs for the scheme codes — no upstream call. Unknown codes are simply absent.</summary>
    Task<IReadOnlyList<MfNavDto>> GetNavsAsync(IReadOnlyCollection<string> schemeCodes, CancellationToken ct = default);

    /// <summary>Search mutual-fund schemes by name or code.</summary>
    Task<IReadOnlyList<MfSchemeDto>> SearchSchemesAsync(string query, CancellationToken ct = default);

    /// <summary>Fetch the upstream sources and re-store every quote — the "Refresh" button.</summary>
    Task<RefreshResultDto> RefreshAsync(CancellationToken ct = default);

    /// <summary>Company profiles for the symbols — cache when fresh, Yahoo's profile endpoint for
    /// what's stale or missing. Unknown symbols are simply absent.</summary>
    Task<IReadOnlyList<SecurityProfileDto>> GetProfilesAsync(IEnumerable<string> symbols, CancellationToken ct = default);

    /// <summary>
    /// Units of <paramref name="from"/> per one <paramref name="to"/> on <paramref name="date"/> 
    /// (defaults to today): the cached rate for that day, else Yahoo's rate for the nearest earlier
    /// trading day, else null where Yahoo carries no such pair.
    /// </summary>
    Task<decimal?> GetFxRateAsync(string from, string to, DateOnly? date = null, CancellationToken ct = default);

    /// <summary>
    /// The daily <paramref name="from"/>-per-<paramref name="to"/> rates over the inclusive
    /// <paramref name="start"/>..<paramref name="end"/> window — ascending, one pair per day.
    /// Empty where either side is unknown.
    /// </summary>
    Task<IReadOnlyList<FxRateDto>> GetFxSeriesAsync(string from, string to, DateOnly start, DateOnly end, CancellationToken ct = default);

    /// <summary>
    /// Search exchange-listed instruments by name or ticker, across listing lines — <paramref name="market"/>
    /// narrows to one; null searches them all. Empty without an upstream.
    /// </summary>
    Task<IReadOnlyList<SecurityListingDto>> SearchSecuritiesAsync(string query, string? market = null, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<SecurityListingDto>>(Array.Empty<SecurityListingDto>());

    /// <summary>
    /// Public-web documents for <paramref name="query"/> over the server's search proxy.
    /// No upstream → null (a successful empty answer carries <c>Total: 0</c>
    /// with the empty list, not a null result).
    /// </summary>
    Task<WebSearchDto?> SearchWebAsync(string query, int count = 5, CancellationToken ct = default)
        => Task.FromResult<WebSearchDto?>(null);

    /// <summary>
    /// Refresh the cached SBI TT BUY/SELL reference rates and report which date's pair
    /// is cached. Null without an upstream.
    /// </summary>
    Task<SbiForexRefreshDto?> RefreshSbiForexAsync(CancellationToken ct = default)
        => Task.FromResult<SbiForexRefreshDto?>(null);

    /// <summary>
    /// Case digests of public forum threads on SEBI orders concerning a security — for the insights
    /// agent's context. No upstream → null (a successful empty answer
    /// carries <c>Total: 0</c> with the empty list, not a null result).
    /// </summary>
    Task<OrderTrailDto?> GetOrderTrailAsync(CancellationToken ct = default)
        => Task.FromResult<OrderTrailDto?>(null);

    /// <summary>
    /// Fetch an http(s) page. Null without an upstream or on any refusal.
    /// </summary>
    Task<WebPageDto?> FetchWebPageAsync(string url, CancellationToken ct = default)
        => Task.FromResult<WebPageDto?>(null);
}
