/*
 * Tracks one property cost outside the builder's stages, with due and paid dates, status, optional
 * vendor and loan link, and the funding lines that pay it.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>Non-stage cost tracking: GST, stamp duty, parking, brokerage, furnishing...</summary>
public class PropertyCostLine : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid PropertyId { get; set; }
    public CostLineKind Kind { get; set; }
    public required string Description { get; set; }
    public decimal Amount { get; set; }
    public DateOnly? DueDate { get; set; }
    public DateOnly? PaidDate { get; set; }
    public CostLineStatus Status { get; set; }
    public string? Vendor { get; set; }
    public Guid? LoanId { get; set; }
    public bool FinancedIntoLoan { get; set; }
    /// <summary>
    /// Defaults to true, so a new line counts unless cleared; FinancedIntoLoan is a separate flag
    /// beside the optional LoanId.
    /// </summary>
    public bool CountsTowardCostBasis { get; set; } = true;
    public string? Notes { get; set; }
    public Property? Property { get; set; }
    public Loan? Loan { get; set; }
    /// <summary>
    /// Starts empty rather than null, so funding lines can be added without a check.
    /// </summary>
    public List<FundingLine> Funding { get; set; } = [];
}
