namespace TeldaRex.Application.Properties;

/// <summary>
/// PaidFrom a bank account → a registered FundingLine, coupling BOTH persisted sides in ONE unit of work via IChat.PostTransferAsync (clean-architecture.md §3.6.1, §3.8 §5.8): the funding row's TransactionRef isn't known until PostTransferAsync returns, so they're inseparable — same reason RegisterLendingAsync couples Loan+Transaction.
/// </summary>
public interface IFundingService
{
    /// <summary>
    /// The funding row and the transfer are saved together because the row needs the transfer's
    /// reference.
    /// </summary>
    Task<Guid> PayAsync(Guid householdId, Guid propertyId, FundingInput input, CancellationToken ct = default);

    /// <summary>Undo a registered funding line (docs/features/loans.md §13.1 #4b) — a toast's own one-shot <c>Undo</c> action, no standing "delete this funding line" menu (ADR-010 §5).</summary>
    Task<bool> RemoveAsync(Guid householdId, Guid fundingLineId, CancellationToken ct = default);
}
