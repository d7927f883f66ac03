/*
 * Holds one currency's dated quotes as an immutable record that compares by value.
 */
using System;

namespace TeldaRex.Contracts;

/// <summary>
/// Every rate is nullable, so any single quote may be absent.
/// </summary>
public sealed record SbiForexCurrencyDto(
    DateOnly Date,
    string PublishedAt,
    DateTimeOffset FetchedAt,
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
