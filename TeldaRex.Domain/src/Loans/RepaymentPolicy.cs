namespace TeldaRex.Domain.Loans;

// How a loan's tranches move from pre-EMI to EMI.
public enum RepaymentPolicy
{
    PreEmiThenEmi,
    TrancheEmi,
    /// <summary>
    /// FullEmi starts the full EMI from the first disbursement.
    /// </summary>
    FullEmi
}
