namespace TeldaRex.Domain.Enums;

public enum PaymentPlanKind
{
    // Tranches gate on construction progress, not on a scheduled date.
    ConstructionLinked = 0,

    // Tranches gate on calendar dates.
    TimeLinked = 1,

    // Tranches around possession.
    PossessionLinked = 2,

    /// <summary>
    /// Custom is for a plan that follows none of the other patterns.
    /// </summary>
    Custom = 3
}
