using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Loans;

/// <summary>
/// ADR-035 §0 catch-up hook, mirroring phase 14's <c>InsurancePremiumHook</c>
/// exactly: when a scheduled bill lands as Paid (or Skipped), if its
/// <see cref="ScheduledTransaction.TargetLoanId"/> is set AND no
/// <see cref="LoanEventRow"/> already exists for that bill instance — i.e.
/// the EMI was posted from the BANK side, not the loan's own P1 record —
/// materialise that month's instance as a real amortisation step from
/// "now", write a catch-up <see cref="LoanEvent"/>, and mint the loan's own
/// <c>LoanEmiPosting</c>. The exactly-once backstop the predecessor lacked
/// (LOAN.md §10.2), by construction — and for the advisory fallback, the
/// unique index on (<c>ScheduledTransactionId</c>, <c>OccurrenceDate</c>)
/// forecloses a crash-between-two-persists double-step the in-memory
/// <c>Bills.PaidInstanceDates</c> guard alone can't.
/// </summary>
public interface ILoanBillHook
{
    /// <summary>
    /// Runs for Paid or Skipped bills. The unique index on ScheduledTransactionId and
    /// OccurrenceDate means a repeat call cannot step the loan twice.
    /// </summary>
    Task OnBillSettledAsync(ScheduledTransaction bill, Guid? transactionId, ScheduledTransactionStatus status, CancellationToken ct = default);
}
