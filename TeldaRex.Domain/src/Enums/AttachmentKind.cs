namespace TeldaRex.Domain.Enums;

// What a property attachment is, for grouping and filtering in the UI.
public enum AttachmentKind
{
    /// <summary>
    /// Explicit numbers; append new kinds rather than reorder them.
    /// </summary>
    PaymentPlan = 0,
    DemandLetter = 1,
    Receipt = 2,
    SanctionLetter = 3,
    Agreement = 4,      // sale deed / flat agreement
    InterestCertificate = 5, // annual interest certificate from the lender
    Statement = 6,      // loan or builder account statement
    Photo = 7,          // site/house photos
    Other = 8
}
