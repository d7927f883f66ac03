namespace TeldaRex.Domain.Enums;

public enum DisbursementPolicy
{
    // One disbursement covers the whole property.
    Single = 0,

    // Several disbursements over the construction phase, each against a demand.
    Staged = 1
}
