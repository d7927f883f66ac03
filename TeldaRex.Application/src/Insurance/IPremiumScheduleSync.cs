namespace TeldaRex.Application.Insurance;

/// <summary>
/// <see cref="SyncAsync"/> is idempotent: it keeps
/// AT MOST one active, non-ended recurring expense ScheduledTransaction
/// per policy (update, don't duplicate), or ends one when premiums stop
/// being actionable (cessation/lapse) — so it can run on every policy save
/// without accumulating rows. The in-process
/// IScheduledTransactionService is what actually records/reads schedules,
/// a direct, simpler route taken deliberately.
/// </summary>
public interface IPremiumScheduleSync
{
    /// <summary>
    /// Safe to call on every policy save. It updates or ends the one recurring row and never adds a
    /// second one.
    /// </summary>
    Task SyncAsync(Domain.Entities.InsurancePolicy policy, CancellationToken ct = default);
}
