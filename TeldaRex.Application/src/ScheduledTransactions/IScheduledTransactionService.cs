using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.ScheduledTransactions;

/// <summary>
/// Recurring ledger events + bills. Every method threads
/// <c>householdId</c> explicitly — the "explicit household in the
/// DTO" rule, not removable now that server mode serves several households
/// from one request host.
/// </summary>
public interface IScheduledTransactionService
{
    // Admin.
    Task<IReadOnlyList<ScheduledTransactionDto>> ListAsync(Guid householdId, CancellationToken ct = default);
    /// <summary>
    /// When no anchor is given the service picks its own reference date.
    /// </summary>
    Task<BillsSummary> GetBillsAsync(Guid householdId, DateOnly? anchor = null, CancellationToken ct = default);
    Task<Guid> AddAsync(Guid householdId, NewScheduledTransaction input, CancellationToken ct = default);
    Task UpdateAsync(Guid householdId, Guid id, NewScheduledTransaction input, CancellationToken ct = default);
    /// <summary>
    /// Deletes the schedule identified by id within the given household.
    /// </summary>
    Task DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default);

    // App surface.
    Task<Guid> MarkDonePostingAsync(Guid householdId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Maps an existing transaction to the due instance instead of posting a new one.
    /// MarkDonePostingAsync posts and returns the new transaction's id.
    /// </summary>
    Task MarkDoneMappingAsync(Guid householdId, Guid id, Guid transactionId, CancellationToken ct = default);
    /// <summary>
    /// Skip settles the instance without a transaction; for loan bills the loan hook still sees it
    /// as Skipped.
    /// </summary>
    Task SkipAsync(Guid householdId, Guid id, CancellationToken ct = default);

    /// <summary>Only ever the answer to a DIRECTION mismatch: lists the instance's own due date's imported candidates with the opposite <c>TransactionType</c> (debit↔credit), ranked by <c>CategoryId</c> link-key match in memory (scale-invariant, no materialized category-match column).</summary>
    Task<IReadOnlyList<CandidateMatch>> SuggestMatchesAsync(Guid householdId, Guid id, CancellationToken ct = default);

    /// <summary>A plain browse over imported <c>Transaction</c> rows by <c>PostedDate</c> desc, case-insensitive <paramref name="search"/> matched against <c>Description</c>, capped at <paramref name="take"/> — no candidate scoring at all, this is the shared management affordance's entry point beside SuggestMatchesAsync (direction-mismatch only).</summary>
    Task<IReadOnlyList<CandidateMatch>> BrowseTransactionsAsync(Guid householdId, string? search = null, int take = 25, CancellationToken ct = default);
}
