namespace TeldaRex.Application.Tax;

/// <summary>
/// One advance-tax date: the share of the year's tax (after TDS) due by it, and the tax paid by then.
/// </summary>
/// <param name="CumulativeShare">0.15, 0.45, 0.75 or 1 of the year's tax — 1 for the single 31 March date.</param>
/// <param name="DueByThen">The share of the tax after TDS, counting a capital gain only from the instalment after its sale.</param>
/// <param name="PaidByThen">Tax paid (not TDS) dated on or before <paramref name="Due"/>; an undated line counts at every date.</param>
public sealed record AdvanceTaxInstalment(DateOnly Due, decimal CumulativeShare, decimal DueByThen, decimal PaidByThen)
{
    /// <summary>What is still short of <see cref="DueByThen"/>, never below zero.</summary>
    public decimal Shortfall => Math.Max(0m, DueByThen - PaidByThen);
}
