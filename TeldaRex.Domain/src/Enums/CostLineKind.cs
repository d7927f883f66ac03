/*
 * The kinds and payment states of a property's purchase-cost lines. The kinds cover both the
 * purchase itself and the loan's own charges. Due is 0, the default value of a status.
 */
namespace TeldaRex.Domain.Enums;

// Purchase-cost components of a property.
public enum CostLineKind
{
    Gst = 0,
    StampDuty = 1,
    RegistrationFee = 2,
    Legal = 3,
    Brokerage = 4,
    Parking = 5,
    ClubMembership = 6,
    Plc = 7,
    MaintenanceDeposit = 8,
    LoanProcessingFee = 9,
    LoanLegalTechnical = 10,
    LoanInsurance = 11,
    Interiors = 12,
    Renovation = 13,
    Other = 14,
}

public enum CostLineStatus
{
    Due = 0,
    Paid = 1,
    Cancelled = 2,
}
