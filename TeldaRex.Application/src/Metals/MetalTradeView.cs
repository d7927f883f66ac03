using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Metals;

/// <summary>A metal trade as shown in the UI, with the purity it was booked at.</summary>
public sealed record MetalTradeView(
    Guid Id, DateOnly Date, Guid AccountId, string AccountName,
    Metal Metal, TradeType Type, decimal Grams,
    decimal AmountInr, decimal RatePerGram, string Note)
{
    /// <summary>
    /// When a trade is created without a purity, it falls back to the metal's default purity, which
    /// is resolved from the Metal argument.
    /// </summary>
    public MetalPurity Purity { get; init; } = MetalPurities.Default(Metal);
}
