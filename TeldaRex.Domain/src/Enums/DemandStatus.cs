namespace TeldaRex.Domain.Enums;

public enum DemandStatus
{
    // Raised, with the buyer's dues still outstanding.
    Open = 0,

    // Raised, with some — but not all — of the dues cleared by payments.
    PartlyPaid = 1,

    // Fully cleared by payments.
    Paid = 2,

    /// <summary>
    /// Cancelled demands are not owed.
    /// </summary>
    Cancelled = 3
}
