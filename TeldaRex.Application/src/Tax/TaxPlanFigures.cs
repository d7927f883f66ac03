/*
 * Holds one immutable set of tax figures: income by source, gains, deductions, tax amounts, regime
 * and payments.
 */
namespace TeldaRex.Application.Tax;

/// <summary>
/// As a positional record, two instances with the same values compare as equal.
/// </summary>
public sealed record TaxPlanFigures(
    decimal Salary, decimal Rent, decimal Business, decimal Interest, decimal Dividends,
    decimal OtherIncome, decimal EquityStcg, decimal EquityLtcg, decimal SlabGains, decimal OtherLtcg,
    decimal Deductions, decimal TotalIncome,
    decimal Tax, decimal TaxNew, decimal TaxOld, string Regime,
    decimal Tds, decimal TaxPaid);
