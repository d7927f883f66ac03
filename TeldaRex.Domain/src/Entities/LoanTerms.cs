/*
 * Holds a loan's fine print as a separate row keyed by LoanId; nearly every field is nullable, so
 * a term not yet known stays null rather than reading as zero.
 */
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

/// <summary>The fine print of a loan: benchmark, charges, prepayment limits, insurance and security.</summary>
public class LoanTerms : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid LoanId { get; set; }
    public string? Benchmark { get; set; }
    public decimal? SpreadPercent { get; set; }
    public int? ResetFrequencyMonths { get; set; }
    public decimal? ConversionFee { get; set; }
    public decimal? PrepaymentChargePercent { get; set; }
    public decimal? ForeclosureChargePercent { get; set; }
    public decimal? MinimumPartPrepayment { get; set; }
    public int? MaxPrepaymentsPerYear { get; set; }
    public int? LockInMonths { get; set; }
    public string? PreEmiTerms { get; set; }
    public int? MoratoriumMonths { get; set; }
    /// <summary>
    /// Optional link to an insurance policy row; the premium amount and financed flag below can be
    /// kept with or without it.
    /// </summary>
    public Guid? InsurancePolicyId { get; set; }
    public decimal? InsurancePremium { get; set; }
    /// <summary>
    /// Not nullable, unlike its neighbours, so an unknown value reads as false.
    /// </summary>
    public bool InsurancePremiumFinanced { get; set; }
    public decimal? PenalInterestPercent { get; set; }
    public string? DocumentsHeldByLender { get; set; }
    public string? LienDetails { get; set; }
    public string? Notes { get; set; }

    public Loan? Loan { get; set; }
}
