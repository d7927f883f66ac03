namespace TeldaRex.Domain.Enums;

// Which entity a property attachment belongs to.
public enum AttachmentOwner
{
    /// <summary>
    /// Paired with the owner's id to locate the attachment.
    /// </summary>
    Property = 0,
    PaymentPlan = 1,
    Milestone = 2,
    Demand = 3,
    CostLine = 4,
    FundingLine = 5,
    Loan = 6,
    LoanTerms = 7,
    LoanEvent = 8,
}
