using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

/// <summary>One cost line's user-visible fields plus its derived outstanding balance.</summary>
public sealed record CostLineView(
	Guid Id,
	CostLineKind Kind,
	string Description,
	decimal Amount,
	DateOnly? DueDate,
	DateOnly? PaidDate,
	CostLineStatus Status,
	bool CountsTowardCostBasis,
	string Vendor,
	Guid? LoanId,
	bool FinancedIntoLoan,
	decimal Paid,
	string Notes)
{
	/// <summary>The amount not yet paid (zero for a cancelled line; never negative).</summary>
	public decimal Outstanding =>
		Status == CostLineStatus.Cancelled ? 0m : Math.Max(0m, Amount - Paid);

	/// <summary>
	/// True when the line is still unpaid and its due date is past — computed from <paramref name="today"/> on read.
	/// </summary>
	public bool IsOverdue(DateOnly today) =>
		Status == CostLineStatus.Due && DueDate is { } due && due < today;
}

/// <summary>A security proceeds come from when a sale funds (part of) an item's balance.</summary>
public sealed record SaleInput(
	Guid BrokerAccountId,
	string Symbol,
	string Name,
	decimal Quantity,
	decimal Price,
	string Currency,
	SecurityKind Kind,
	decimal Fees,
	Guid ProceedsAccountId);

/// <summary>
/// One funding installment's input: its date, signed amount, source, and whichever attribution the source needs
/// (a sale's details, the demand or cost line an external source draws on, the loan a loan draw comes from).
/// </summary>
public sealed record FundingInput(
	DateOnly Date,
	decimal Amount,
	FundingSource Source,
	Guid? DemandId = null,
	Guid? CostLineId = null,
	Guid? AccountId = null,
	SaleInput? Sale = null,
	Guid? LoanEventId = null,
	string? Notes = null);
