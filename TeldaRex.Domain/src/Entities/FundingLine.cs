using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>Ties one movement of money to what it paid for (a demand, a cost line, or general progress).</summary>
public class FundingLine : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Each link is optional; a null DemandId and CostLineId means the payment counts toward
    /// general progress only.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid PropertyId { get; set; }
    public Guid? DemandId { get; set; }
    public Guid? CostLineId { get; set; }
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Together with the optional account, loan event, transaction and asset-flow ids, names where
    /// the money came from.
    /// </summary>
    public FundingSource Source { get; set; }
    public Guid? AccountId { get; set; }
    public Guid? LoanEventId { get; set; }
    public Guid? TransactionId { get; set; }
    /// <summary>
    /// Points back at the asset flow that refers to this line through its own FundingLineId.
    /// </summary>
    public Guid? ManualAssetTransactionId { get; set; }
    /// <summary>Shared by the outflow and inflow of one property-proceeds move.</summary>
    public Guid? ProceedsTransferGroupId { get; set; }
    public string? Notes { get; set; }

    public BuilderDemand? Demand { get; set; }
    public PropertyCostLine? CostLine { get; set; }
    public Account? Account { get; set; }
}
