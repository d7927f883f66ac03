/*
 * Immutable record with value equality that carries one equity trade's details for analytics.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Analytics;

/// <summary>
/// Symbol and AmountInr are nullable, so consumers must handle trades lacking either value.
/// </summary>
public sealed record EquityTradeView(
    DateOnly Date,
    string AccountName,
    AccountType AccountType,
    string Security,
    string? Symbol,
    TradeType Type,
    decimal Quantity,
    decimal Price,
    string Currency,
    decimal? AmountInr);
