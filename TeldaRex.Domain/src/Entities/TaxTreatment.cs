using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

// A per-household override of how one transaction is taxed.
public enum TaxTreatmentKind
{
    // Left out entirely: money changing places, not income arriving.
    NotTaxable = 0,

    // Counted, but not taxed.
    Exempt = 1,

    // Taxed as an equity-fund switch.
    EquityFund = 2,

    // Taxed as a debt-fund switch.
    DebtFund = 3,
}

/// <summary>
/// Overrides how the transaction or trade is treated for tax, whatever the default.
/// </summary>
public class TaxTreatment : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public TaxTreatmentKind Kind { get; set; }

    // Exactly one of these three is set; which one says what the row applies to:
    //   TransactionId         — one bank row
    //   SecurityTransactionId — one trade
    //   SecurityId            — every trade of one security
    public Guid? TransactionId { get; set; }
    public Guid? SecurityTransactionId { get; set; }
    public Guid? SecurityId { get; set; }
    /// <summary>
    /// Optional section claimed, e.g. for an exemption.
    /// </summary>
    public string? Section { get; set; } // "54", "112A"
    /// <summary>
    /// Null applies the treatment to the whole amount.
    /// </summary>
    public decimal? Amount { get; set; }

    public string? Note { get; set; }
}
