namespace TeldaRex.Application.Loans;

/// <summary>
/// The "Compare offers" flow IS the
/// offer-only EMI calculator — entering terms compares without committing
/// anything to the ledger. Offers are disposable until converted
/// (<see cref="ConvertAsync"/>), which commits through the SAME
/// <see cref="ILoanService.AddAsync"/> path a hand-entered loan uses, then
/// records the new loan on this one (<c>ConvertedLoanId</c>) rather than duplicating it —
/// non-destructive by construction, since a Rejected/Expired row stays
/// readable until the user deletes it explicitly.
/// </summary>
public interface ILoanOfferService
{
    /// <summary>Every offer, ranked by MIN effective cost (EMI x tenure speculates over prepayments) — OPEN ones first, then Converted, then the rest.</summary>
    Task<IReadOnlyList<OfferView>> ListAsync(Guid householdId, DateOnly today, Guid? propertyId = null, CancellationToken ct = default);

    /// <summary>Preview-only computation for the screen's live summary (never writes a row) — <see cref="OfferInput.OnDate"/> defaults to <paramref name="today"/> when null.</summary>
    Task<OfferView> PreviewAsync(Guid householdId, OfferInput input, DateOnly today, CancellationToken ct = default);

    /// <summary>
    /// Add, update and delete only touch offer rows and never the ledger; delete returns false when
    /// the offer isn't found.
    /// </summary>
    Task<Guid> AddAsync(Guid householdId, OfferInput input, CancellationToken ct = default);
    Task UpdateAsync(Guid householdId, Guid id, OfferInput input, CancellationToken ct = default);
    Task<bool> DeleteAsync(Guid householdId, Guid id, CancellationToken ct = default);

    /// <summary>Commit a disposable offer as a real, tracked loan (via <see cref="ILoanService.AddAsync"/>), mark it Converted, and return the new loan's id.</summary>
    Task<Guid> ConvertAsync(Guid householdId, Guid id, ConvertOfferInput input, CancellationToken ct = default);

    /// <summary>
    /// Pure selection over views the caller has already fetched. It does no I/O and writes nothing.
    /// </summary>
    OfferBest Best(IReadOnlyList<OfferView> offers);
}
