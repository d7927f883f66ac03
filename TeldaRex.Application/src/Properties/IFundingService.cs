namespace TeldaRex.Application.Properties;

/// <summary>
/// Paid from a bank account → a registered FundingLine, coupling BOTH persisted sides in ONE unit of work via ITransactionService.AddAssetPaymentAsync: the funding row's TransactionId isn't known until AddAssetPaymentAsync returns, so they're inseparable.
/// </summary>
public interface IFundingService
{
    /// <summary>
    /// The funding row and the transfer are saved together because the row needs the transfer's
    /// reference.
    /// </summary>
    Task<Guid> PayAsync(Guid householdId, Guid propertyId, FundingInput input, CancellationToken ct = default);

    /// <summary>Undo a registered funding line — a toast's own one-shot <c>Undo</c> action, no standing "delete this funding line" menu.</summary>
    Task<bool> RemoveAsync(Guid householdId, Guid fundingLineId, CancellationToken ct = default);
}
