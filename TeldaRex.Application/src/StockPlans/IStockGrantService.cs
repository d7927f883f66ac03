namespace TeldaRex.Application.StockPlans;

/// <summary>
/// The stock & equity-compensation use cases: grant CRUD, the forecast
/// projection, the record-in-one-tap write (ONE unit of work), the route-shape undo, and the
/// terminal cancel. Every method is household-scoped.
/// </summary>
public interface IStockGrantService
{
    /// <summary>Grants with their vests and executions, forecast arithmetic applied. <paramref name="today"/> decides per-vest realised/forecast; the user's residency and India's grandfather date come from their own rows (never a default).</summary>
    Task<IReadOnlyList<GrantView>> ListAsync(Guid householdId, DateOnly today, CancellationToken ct = default);

    /// <summary>Inserts (id null) or updates a grant. Update replaces the scheduled vests wholesale — which must be empty of executions (use <see cref="CancelAsync"/> for a terminal grant's live ones).</summary>
    Task<Guid> SaveAsync(Guid householdId, GrantDraft draft, CancellationToken ct = default);

    /// <summary>Deletes a grant that has no executions yet. Refuses with <c>Stock.Grant.HasVested</c> once any vest is realised.</summary>
    Task DeleteAsync(Guid householdId, Guid grantId, CancellationToken ct = default);

    /// <summary>The record-in-one-tap write. Returns the new execution's id.</summary>
    Task<Guid> RecordVestAsync(Guid householdId, Guid vestId, VestExecution execution, CancellationToken ct = default);

    /// <summary>Route-shape undo: shares/top-ups get a compensating REVERSE journal and SCHEDULE the coupled instance Done→Unmatched when it exists — deleting would erase the rule's occupied slot; vest-leg cash SCHEDULES its mint, so every undo shape defers its heavy settlement cleanup to a queued job rather than running inline; manual/import legs delete their own journal rows. Every path is a real entity delete, NEVER soft-delete — enqueues the lot-recompute drain, and is re-drivable to completion (a replay must never lose undo results).</summary>
    Task UndoVestAsync(Guid householdId, Guid vestId, CancellationToken ct = default);

    /// <summary>Terminal cancel: removes every still-Scheduled vest — undoing any record-one-tap journals the CHOSEN way per leg via the SAME undo <see cref="UndoVestAsync"/> uses — with all linked instances, in ONE transaction (teardown the optional modules alone provide). Refuses with the <c>Stock.Grant.CannotCancel</c> structured reason when the module is present and refuses.</summary>
    Task CancelAsync(Guid householdId, Guid grantId, CancellationToken ct = default);
}
