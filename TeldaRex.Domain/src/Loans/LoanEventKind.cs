namespace TeldaRex.Domain.Loans;

// Kinds of loan event, named for the balance movement.
public enum LoanEventKind
{
    Disbursement,         // a new tranche: the balance goes UP
    Repayment,            // the balance goes DOWN
    RateChange,           // balance unchanged
    Prepayment,           // a repayment beyond the scheduled EMI
    Fee,                  // added to balance
    /// <summary>
    /// Signed, so it may raise or lower the balance.
    /// </summary>
    Adjustment,           // a single signed correction
    EmiStart              // the date a tranche's EMI / PEMI cycle begins
}
