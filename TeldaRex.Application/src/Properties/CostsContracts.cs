using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

/// <summary>A demand/invoice shared by the builder.</summary>
public sealed record DemandInput(Guid? MilestoneId, DateOnly DemandDate, DateOnly DueDate,
    decimal BaseAmount, decimal GstAmount, decimal LatePaymentInterest = 0m,
    string? Reference = null, string? Notes = null);

/// <summary>
/// Paid is carried in so Total and Outstanding derive without a second lookup.
/// </summary>
public sealed record DemandView(Guid Id, Guid? MilestoneId, string? MilestoneName, DateOnly DemandDate,
    DateOnly DueDate, decimal BaseAmount, decimal GstAmount, decimal LatePaymentInterest, decimal Paid,
    DemandStatus Status, string? Reference, string? Notes)
{
    public decimal Total => BaseAmount + GstAmount + LatePaymentInterest;
    /// <summary>
    /// Overpayment clamps to zero rather than going negative: Total 1,180 with Paid 1,200 gives
    /// Outstanding 0.
    /// </summary>
    public decimal Outstanding => Math.Max(0m, Total - Paid);
    public bool IsOpen => Status is DemandStatus.Open or DemandStatus.PartlyPaid;
    /// <summary>
    /// Only Open or PartlyPaid demands can be overdue, and only once today is strictly past
    /// DueDate; a demand due today is not yet overdue.
    /// </summary>
    public bool IsOverdue(DateOnly today) => IsOpen && DueDate < today;
}

/// <summary>A cost line in the register.</summary>
public sealed record CostLineInput(CostLineKind Kind, string Description, decimal Amount,
    DateOnly? DueDate = null, string? Vendor = null, bool CountsTowardCostBasis = true,
    Guid? LoanId = null, bool FinancedIntoLoan = false, string? Notes = null);
