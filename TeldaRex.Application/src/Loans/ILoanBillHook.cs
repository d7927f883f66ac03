using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Catch-up hook: when a scheduled bill lands as Paid (or Skipped), if its
/// <see cref="ScheduledTransaction.LoanId"/> is set AND no
/// <see cref="LoanEventRow"/> already exists for that bill instance — i.e.
/// the EMI was posted from the BANK side, not the loan's own record —
/// materialise that month's instance as a real amortisation step from
/// "now" and write a catch-up <see cref="LoanEvent"/>. This is the
/// exactly-once backstop the predecessor lacked, by construction.
/// </summary>
public interface ILoanBillHook
{
    /// <summary>
    /// Runs for Paid or Skipped bills. The unique index on ScheduledTransactionId and
    /// OccurrenceDate means a repeat call cannot step the loan twice.
    /// </summary>
    Task OnBillSettledAsync(ScheduledTransaction bill, Guid? transactionId, ScheduledTransactionStatus status, CancellationToken ct = default);
}
