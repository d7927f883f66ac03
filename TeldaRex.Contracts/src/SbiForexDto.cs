/*
 * Immutable records that carry a dated sheet of currency rate rows.
 */
namespace TeldaRex.Contracts;

/// <summary>
/// Prices are nullable, so any buy or sell figure may be absent.
/// </summary>
public sealed record SbiForexRateDto(
    string Code,
    string Name,
    int PerUnits,
    decimal? TtBuy,
    decimal? TtSell,
    decimal? BillBuy,
    decimal? BillSell,
    decimal? ForexCardBuy,
    decimal? ForexCardSell,
    decimal? CnBuy,
    decimal? CnSell);

public sealed record SbiForexSheetDto(
    DateOnly Date,
    string PublishedAt,
    DateTimeOffset FetchedAt,
    IReadOnlyList<SbiForexRateDto> Rates,
    string Source = null);
