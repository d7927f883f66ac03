using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Applying a loan event MUST write its ledger legs and rebuild the loan
/// account's balance in the SAME <c>SaveChangesAsync</c> that records the event itself, via
/// <see cref="LoanSchedule"/>'s own computation, so no read ever has to
/// recompute the balance. The bank-side coupling
/// (a backdated interest-only mint and the EMI posting) rides this same unit
/// of work too — the single-write-path rule, mirroring <c>IScheduledTransactionService.MarkDoneMappingAsync</c>.
/// </summary>
public interface ILoanProjection
{
    /// <summary>
    /// The denormal fields and the event must be written in one save. A bank transaction id, when
    /// given, couples the bank side in that same unit of work.
    /// </summary>
    Task ApplyAsync(Loan loan, LoanEventRow row, LoanPeriod? period, Guid? bankTransactionId, CancellationToken ct = default);

    /// <summary>
    /// Undo an event that's being deleted — restores the event-side AND
    /// the bank side (an imported bank leg goes back to an ordinary
    /// transaction), so one Undo on the Event log reverses both sides (the
    /// undo-parity rule every other coupled feature already follows).
    /// </summary>
    Task ReverseAsync(Loan loan, LoanEventRow row, CancellationToken ct = default);

    /// <summary>Rebuild a loan's whole schedule from scratch, walking a fresh <see cref="LoanReplay.Run"/>'s periods forward through <paramref name="events"/> (ascending) — the ONE path both Edit-terms and a back-dated event's arrival use, so the two can never diverge.</summary>
    Task ResplitAsync(Loan loan, IReadOnlyList<LoanEventRow> events, LoanSchedule schedule, CancellationToken ct = default);
}
