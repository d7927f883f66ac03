namespace TeldaRex.Application.ScheduledTransactions;

/// <summary>
/// A transaction already on the ledger that may match a bill, optionally
/// flagged as the suggested match.
/// </summary>
public sealed record CandidateMatch(
    Guid TransactionId,
    DateOnly Date,
    string Description,
    decimal Amount,
    string AccountName,
    bool Suggested);
