using System;
using System.Collections.Generic;

namespace TeldaRex.Domain.Tax;

// Domain/Tax/TaxComputation.cs — the result of a deterministic tax calculation
public sealed record TaxComputation(TaxRegimeChoice Regime)
{
    public decimal GrossTotalIncome { get; init; }
    public decimal Deductions { get; init; }
    /// <summary>
    /// Taxable income after deductions and exemptions; the surcharge band in
    /// IndiaTaxRules.SurchargeRate is picked from this figure.
    /// </summary>
    public decimal TotalIncome { get; init; }     // taxable after deductions & exemptions
    public decimal NormalIncome { get; init; }    // income subject to the slab schedule
    public decimal SlabTax { get; init; }         // normal-income tax
    public decimal EquityStcgTax { get; init; }
    public decimal EquityLtcgTax { get; init; }
    public decimal OtherLtcgTax { get; init; }
    public decimal Rebate { get; init; }          // 87A
    public decimal Surcharge { get; init; }
    public decimal Cess { get; init; }
    /// <summary>
    /// Sum of the component taxes less the 87A rebate, plus surcharge and cess, before any
    /// advance-tax credit.
    /// </summary>
    public decimal TotalTax { get; init; }        // before advance-tax credit
    public decimal EquityLtcgExempted { get; init; } // the exempted equity LTCG portion
    /// <summary>
    /// Losses left over after set-off; kept as carry-forward candidates and not deducted again
    /// here.
    /// </summary>
    public decimal UnabsorbedLoss { get; init; }     // losses that didn't fit (carry-forward candidate)
    public IReadOnlyList<TaxLine> DeductionLines { get; init; } = Array.Empty<TaxLine>();
    public IReadOnlyList<TaxLine> Steps { get; init; } = Array.Empty<TaxLine>(); // human-readable for the report
}

/// <summary>
/// Note is optional and defaults to null.
/// </summary>
public sealed record TaxLine(string Label, decimal Amount, string? Note = null);
