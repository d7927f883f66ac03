namespace TeldaRex.Domain.Loans;

// What a rate change adjusts: the tenure, keeping the EMI, or the EMI,
// keeping the tenure.
public enum RateResetMode
{
    KeepEmiAdjustTenure,
    /// <summary>
    /// Paired with RateChange events.
    /// </summary>
    KeepTenureAdjustEmi
}
