using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Analytics;

/// <summary>
/// One open lot of a holding: its identity, acquisition date, FIFO unit
/// cost, optional current price and holding-period term.
/// </summary>
public sealed record OpenLotView(
    string LotId,
    DateOnly AcquiredDate,
    decimal Quantity,
    decimal UnitCostNative,
    string Currency,
    decimal? PriceNative,
    bool IsLongTerm,
    LotTerm BrokerTerm)
{
    /// <summary>Total cost of this lot (quantity × unit cost) in its native currency.</summary>
    public decimal CostNative => Quantity * UnitCostNative;

    /// <summary>Unrealised gain/(loss) of this lot given its current price, or null.</summary>
    public decimal? UnrealizedNative =>
        PriceNative is { } price ? Quantity * (price - UnitCostNative) : null;
}

/// <summary>
/// One open holding. Carries both native-currency and INR figures for
/// invested amount, market value and realised gain.
/// </summary>
public sealed record HoldingView(
    string Symbol,
    string Name,
    Guid AccountId,
    string AccountName,
    AccountType AccountType,
    string Currency,
    decimal Quantity,
    decimal InvestedInr,
    decimal MarketValueInr,
    SecurityKind Kind = SecurityKind.Equity,
    string? Sector = null,
    decimal MarketValueNative = 0m,
    decimal InvestedNative = 0m,
    decimal RealizedInr = 0m,
    decimal RealizedNative = 0m)
{
    /// <summary>
    /// Unrealised gain in rupees as market value minus invested, both INR; negative for a loss,
    /// e.g. 1,200 − 1,500 gives −300. Nothing here ties it to the native figures, so it can differ
    /// from UnrealizedNative converted.
    /// </summary>
    public decimal UnrealizedInr => MarketValueInr - InvestedInr;

    /// <summary>Average cost per unit in native currency, or zero when flat.</summary>
    public decimal AveragePriceNative =>
        Quantity > 0 ? InvestedNative / Quantity : 0m;

    /// <summary>True when this holding has any native-currency realized gain recorded.</summary>
    public bool HasRealized => RealizedNative != 0m;

    /// <summary>Unrealised gain/(loss) in native currency.</summary>
    public decimal UnrealizedNative => MarketValueNative - InvestedNative;

    /// <summary>True for holdings not priced in INR.</summary>
    public bool IsForeign =>
        !string.Equals(Currency, "INR", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Classifies equity by its currency: INR-priced equity is domestic,
/// anything else is international.
/// </summary>
public static class EquityClassifier
{
    /// <summary>
    /// Only a case-insensitive "INR" counts as domestic; any other string, including an empty one,
    /// falls through to international. A null currency also compares unequal and so returns
    /// EquityInternational rather than throwing. This matches HoldingView.IsForeign, so a holding
    /// is foreign exactly when it classes as international equity.
    /// </summary>
    public static AssetClass ForCurrency(string currency) =>
        string.Equals(currency, "INR", StringComparison.OrdinalIgnoreCase)
            ? AssetClass.EquityIndia
            : AssetClass.EquityInternational;
}
