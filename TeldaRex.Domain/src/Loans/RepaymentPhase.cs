namespace TeldaRex.Domain.Loans;

// Pre-EMI (interest only) or full EMI.
public enum RepaymentPhase
{
    PreEmi,
    /// <summary>
    /// PreEmi pays interest only.
    /// </summary>
    Emi
}
