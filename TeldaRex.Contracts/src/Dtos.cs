/*
 * Sealed positional records carry equity quotes, sector profiles, fund NAVs and schemes, refresh
 * counts and currency rates, with several marked by an IsStale flag.
 */
using System;

namespace TeldaRex.Contracts;

public sealed record EquityQuoteDto(
    string Symbol,
    decimal Price,
    string Currency,
    decimal? PreviousClose,
    DateTimeOffset AsOf,
    string Source,
    bool IsStale);

public sealed record SecurityProfileDto(
    string Symbol,
    string? Sector,
    string? Industry,
    DateTimeOffset AsOf,
    bool IsStale);

/// <summary>
/// Date is a calendar DateOnly, unlike the DateTimeOffset AsOf stamps on quotes and profiles.
/// </summary>
public sealed record MfNavDto(
    string SchemeCode,
    string SchemeName,
    decimal Nav,
    DateOnly Date,
    bool IsStale);

public sealed record MfSchemeDto(string SchemeCode, string SchemeName, string? IsinGrowth);

public sealed record RefreshResultDto(int EquitiesRefreshed, int SchemesRefreshed, DateTimeOffset CompletedAt);

/// <summary>
/// Every member may be null, so a rate can arrive partly filled.
/// </summary>
public sealed record FxRateDto(string? From, string? To, DateOnly? Date, decimal? Rate);
