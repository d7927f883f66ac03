using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Keeps ONE dynamic, monthly loan-EMI
/// <see cref="ScheduledTransaction"/> per loan, pinned to the loan's own EMI
/// account (never the household default), whose amount tracks
/// the loan's current agreed EMI (rate-change re-amortisation, prepayment
/// EQUATED re-derivation) and whose due date skips any month-end-settled
/// standing instructions (no reminder when the bill's already been posted
/// from the loan session). Idempotent, mirroring the
/// <c>IPremiumScheduleSync</c> shape: one recurring row per loan, updated in
/// place on every call; ended (never duplicated) when the loan closes.
/// Resolved from DI when registered (null no-op otherwise).
/// </summary>
public interface IEmiBillSync
{
    /// <summary>
    /// Pass today so the due-date skip and the closure check see the same date the caller used.
    /// Re-running with the same inputs updates the existing row in place.
    /// </summary>
    Task SyncAsync(Loan loan, LoanSchedule schedule, DateOnly today, CancellationToken ct = default);
}
