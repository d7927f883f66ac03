using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Analytics;

/// <summary>
/// Holdings-derived allocation of a portfolio's <b>current value</b> (and book cost) by
/// <see cref="AssetClass"/>. Unrealised is <see cref="AssetAllocationRow.CurrentValue"/> −
/// <see cref="AssetAllocationRow.InvestmentValue"/>.
/// </summary>
/// <param name="TotalInvestment">Portfolio-wide total book cost (denominator for the mix %).</param>
/// <param name="TotalCurrent">Portfolio-wide total current value.</param>
public sealed record AssetAllocation(decimal TotalInvestment, decimal TotalCurrent, IReadOnlyList<AssetAllocationRow> Rows);

/// <summary>
/// One asset-class row. <see cref="Grams"/> is a sum across all reported purities.
/// </summary>
public sealed record AssetAllocationRow(
    AssetClass AssetClass,
    decimal InvestmentValue,
    decimal CurrentValue,
    IReadOnlyList<AccountAllocation> Accounts)
{
    /// <summary>Unrealised P/L = current value − book cost (may be negative).</summary>
    public decimal Unrealised => CurrentValue - InvestmentValue;

    /// <summary>Number of holding positions rolled into this row.</summary>
    public int Positions { get; init; }

    /// <summary>Gold only: each reported purity and its total grams; empty otherwise.</summary>
    public IReadOnlyList<(string Purity, decimal Grams)> GramsByPurity { get; init; } = Array.Empty<(string Purity, decimal Grams)>();

    /// <summary>Total grams across purities: gold ⇒ the grams sum, otherwise 0.</summary>
    public decimal Grams => GramsByPurity.Sum(g => g.Grams);
}
