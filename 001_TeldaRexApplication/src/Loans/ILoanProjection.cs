using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Phase E (E-3, §8 invariant). Applying a loan event MUST set the three
/// persisted-denormal progress fields — <see cref="Loan.OutstandingPrincipal"/>,
/// <see cref="Loan.PrincipalRepaid"/> and <see cref="Loan.TotalInterestPaid"/>
/// — in the SAME <c>SaveChangesAsync</c> that records the event itself, via
/// <see cref="LoanSchedule"/>'s own computation, so the read-path binder
/// invariant (<c>LOAN.md §16.4</c>) holds exactly — no read ever recomputes or
/// falls back to the displaceable <c>InterestRate</c>. The bank-side coupling
/// (a backdated interest-only mint and the EMI posting) rides this same unit
/// of work too, via the <c>Bills</c> port — phase E's own single-write-path
/// rule (§1.3/§3.2), mirroring <c>IScheduledTransactionService.MarkDoneMappingAsync</c>.
/// </summary>
public interface ILoanProjection
{
    /// <summary>
    /// The denormal fields and the event must be written in one save. A bank transaction id, when
    /// given, couples the bank side in that same unit of work.
    /// </summary>
    Task ApplyAsync(Loan loan, LoanEventRow row, LoanPeriod? period, Guid? bankTransactionId, CancellationToken ct = default);

    /// <summary>
    /// Undo an event that's being deleted — restores the event-side AND,
    /// via <c>Bills.UnsettleAsync</c> (the same coupled store the apply side
    /// used), the component's own <c>BillOccurrence</c> back to Pending, so
    /// one Undo on the Event log reverses both sides (§13 phase E fix-up:
    /// the undo-parity rule every other coupled feature already follows).
    /// </summary>
    Task ReverseAsync(Loan loan, LoanEventRow row, CancellationToken ct = default);

    /// <summary>Rebuild a loan's whole schedule from scratch, walking a fresh <see cref="LoanSchedule.Build"/>'s periods forward through <paramref name="events"/> (ascending) — the ONE path both Edit-terms (§4) and a back-dated event's arrival use, so the two can never diverge (P1-1/§7.1).</summary>
    Task ResplitAsync(Loan loan, IReadOnlyList<LoanEventRow> events, LoanSchedule schedule, CancellationToken ct = default);
}
