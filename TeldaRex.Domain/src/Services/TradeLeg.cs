using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Services;

/// <summary>One trade as the lot matcher takes it: when, what kind, how many at what price with its costs, and which lots it
/// relieves, in what order, for what holding term.</summary>
public sealed record TradeLeg(
    DateOnly Date,
    TradeType Type,
    decimal Quantity,
    decimal Price,
    decimal Fees = 0,
    decimal Taxes = 0,
    string? LotId = null,
    LotRelief Relief = LotRelief.Fifo,
    LotTerm Term = LotTerm.Unknown);
