namespace TeldaRex.Domain.Tax;

/// <summary>
/// Per-assessment-year India tax rules. The advisory
/// engine compares regimes + never-miss items using THIS year's rules and rates;
/// <see cref="EquityStcgRate"/>/<see cref="EquityLtcgRate"/> +
/// <see cref="EquityLtcgExemption"/> are the equity capital-gains rates, <see cref="OtherLtcgRate"/>
/// is the non-equity LTCG rate. <see cref="OldSlabs"/> returns the old-regime slabs by age.
/// </summary>
public sealed record IndiaTaxRules(
    int FromYear,
    IReadOnlyList<(decimal Upto, decimal Rate)> NewSlabs,
    decimal NewStandardDeduction,
    decimal NewRebateIncomeLimit,
    decimal NewRebateMax,
    decimal OldStandardDeduction,
    decimal OldRebateIncomeLimit,
    decimal OldRebateMax,
    decimal EquityStcgRate,
    decimal EquityLtcgRate,
    decimal EquityLtcgExemption,
    decimal OtherLtcgRate,
    decimal Cess)
{
    /// Old-regime section caps. Keyed by the section id used in advisory rows.
    public static readonly IReadOnlyDictionary<string, decimal> OldCaps = new Dictionary<string, decimal>
    {
        ["80C"] = 150_000m,
        ["80CCD(1B)"] = 50_000m,
        ["24(b)"] = 200_000m,
        ["80TTA"] = 10_000m,
        ["80TTB"] = 50_000m,
    };

    /// Surcharge cap.
    public const decimal CappedSurcharge = 0.15m;

    /// Old regime slabs by age.
    public IReadOnlyList<(decimal Upto, decimal Rate)> OldSlabs(int? age) =>
    [
        (age >= 80 ? 500_000m : (age >= 60 ? 300_000m : 250_000m), 0m),
        (500_000m,  0.05m),
        (1_000_000m, 0.20m),
        (decimal.MaxValue, 0.30m),
    ];

    /// Surcharge bracket. Old regime top rate is 37 %; new regime top rate is 25 %.
    public decimal SurchargeRate(decimal totalIncome, TaxRegimeChoice regime) => totalIncome switch
    {
        > 50_000_000m => regime == TaxRegimeChoice.Old ? 0.37m : 0.25m,
        > 20_000_000m => 0.25m,
        > 10_000_000m => 0.15m,
        > 5_000_000m => 0.10m,
        _ => 0m,
    };
}
