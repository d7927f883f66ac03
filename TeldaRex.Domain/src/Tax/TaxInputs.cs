namespace TeldaRex.Domain.Tax;

/// <summary>One person's income for a year, by head, with the deductions claimed: what <see cref="IndiaIncomeTax"/> computes on.</summary>
public sealed record TaxInputs
{
    public decimal Salary { get; init; }
    public decimal Rent { get; init; }
    public decimal Business { get; init; }
    /// <summary>All interest (savings, deposits, bonds); <see cref="SavingsInterest"/> is the part from savings accounts.</summary>
    public decimal Interest { get; init; }
    public decimal SavingsInterest { get; init; }
    public decimal Dividends { get; init; }
    public decimal OtherIncome { get; init; }
    /// <summary>Capital gains taxed at slab rates (short-term non-equity); negative is a loss.</summary>
    public decimal SlabCapitalGains { get; init; }
    public decimal EquityStcg { get; init; }
    public decimal EquityLtcg { get; init; }
    public decimal OtherLtcg { get; init; }
    public int Age { get; init; }
    /// <summary>Chapter VI-A claims by section (80C, 80D, ...), old regime only.</summary>
    public IReadOnlyDictionary<string, decimal> Deductions { get; init; } = new Dictionary<string, decimal>();
}
