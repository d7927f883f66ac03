namespace TeldaRex.Domain.Enums;

// The interest-rate type of a loan or tranche.
public enum RateType
{
    Floating = 0,
    Fixed = 1,
    /// <summary>
    /// Hybrid is fixed for a period and floating after it.
    /// </summary>
    Hybrid = 2
}
