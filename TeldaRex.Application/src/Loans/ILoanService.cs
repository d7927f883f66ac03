using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Loans;

/// <summary>
/// Every write threads the household explicitly, and account-touching
/// methods keep coupled writes atomic: an EMI settlement and its
/// loan-event backstop, a final closing payment and the closure instance,
/// and the export's linked scheduled row plus horizon forecast all share one
/// unit of work, so non-atomicity stays unrepresentable.
/// </summary>
public interface ILoanService
{
    /// <summary>Portfolio list, sorted: interest-only first (kind=1), then others (kind=0), then dormant — each sub-list urgency-sorted.</summary>
    Task<IReadOnlyList<LoanSummary>> ListAsync(Guid householdId, DateOnly today, CancellationToken ct = default);

    /// <summary>
    /// The today argument decides the progress and urgency values shown, so pass the same date the
    /// list used.
    /// </summary>
    Task<LoanDetail> GetAsync(Guid householdId, Guid id, DateOnly today, CancellationToken ct = default);

    /// <summary>
    /// This is the single creation path; offer conversion commits through it too.
    /// </summary>
    Task<Guid> AddAsync(Guid householdId, LoanInput input, CancellationToken ct = default);

    /// <summary>Input-first update: rebuilds the schedule/projection when a schedule-defining field changed (everything but <paramref name="input"/>'s Name/LenderName/PayingAccountId); otherwise persists name/account adjustments only. Both occur in ONE save.</summary>
    Task UpdateAsync(Guid householdId, Guid id, LoanInput input, CancellationToken ct = default);

    /// <summary>
    /// Returns false when the loan isn't found.
    /// </summary>
    Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default);

    /// <summary>Edit terms after creation — input-first, NOT built on UpdateAsync. Rebuilds the schedule from scratch and re-walks every event in order, so every existing denormal is correct after the save. Also the Settings-style convert from an older loan gaining its fees.</summary>
    Task SetTermsAsync(Guid householdId, Guid id, LoanTermsInput terms, CancellationToken ct = default);

    /// <summary>
    /// Recorded as one unit of work, like every account-touching write here.
    /// </summary>
    Task<DisbursementResult> RecordDisbursementAsync(Guid householdId, Guid id, DisbursementInput input, CancellationToken ct = default);

    /// <summary>Prepayment end to end: event row → projection → principal-only posting → EMI re-solve (the hard prepayment invariant) → settlement backstop at the effective date → Schedule page forecast feed. All one unit of work. Returns the event id.</summary>
    Task<Guid> RecordPrepaymentAsync(Guid householdId, Guid id, PrepaymentInput input, CancellationToken ct = default);

    /// <summary>
    /// Rate changes re-amortise the EMI, so the linked bill's amount follows through IEmiBillSync.
    /// </summary>
    Task<Guid> RecordRateChangeAsync(Guid householdId, Guid id, RateChangeInput input, CancellationToken ct = default);

    /// <summary>A closing payment: a repayment event, principal-only posting — a 0 interest leg is <b>omitted entirely</b> (the app never mints a fabricated zero-amount leg) — outstanding 0, ONE closure instance (the payment leg when interest was missing, else the final EMI) marked Paid on the loan's own schedule. All one unit of work.</summary>
    Task<Guid> RecordRepaymentAsync(Guid householdId, Guid id, DateOnly date, decimal amount, string? note, CancellationToken ct = default);

    /// <summary>Pick the first EMI day — updates the EMI-start event's date and re-splits every downstream period; the linked bill's DueDate is never written from anywhere but mint.</summary>
    Task SetEmiStartAsync(Guid householdId, Guid id, DateOnly? date, CancellationToken ct = default);

    /// <summary>
    /// Undoes an event through the projection's reverse path, so the bill side is restored too.
    /// Returns false when the event isn't found.
    /// </summary>
    Task<bool> RemoveEventAsync(Guid householdId, Guid eventId, CancellationToken ct = default);

    /// <summary>The loan-creation form's lender combo.</summary>
    Task<IReadOnlyList<(Guid Id, string Name)>> ListLendersAsync(CancellationToken ct = default);
}
