namespace TeldaRex.Application.StockPlans;

/// <summary>
/// The phase-12 stock & equity-compensation use cases: grant CRUD, the forecast
/// projection, the record-in-one-tap write (ONE unit of work — journal leg +
/// <c>VestRecord</c> + <c>VestLot</c>; never the ledger <c>PostTransferAsync</c>,
/// the grant being its own jurisdiction; P13), the route-shape undo, and the
/// terminal cancel. Every method is household-scoped (P5).
/// </summary>
public interface IStockGrantService
{
    /// <summary>Grants with their vests and executions, forecast arithmetic applied. <paramref name="today"/> decides per-vest realised/forecast; the user's residency and India's grandfather date come from their own rows (P7 — never a default).</summary>
    Task<IReadOnlyList<GrantView>> ListAsync(Guid householdId, DateOnly today, CancellationToken ct = default);

    /// <summary>Inserts (id null) or updates a grant. Update replaces the scheduled vests wholesale — which must be empty of executions (use <see cref="CancelAsync"/> for a terminal grant's live ones).</summary>
    Task<Guid> SaveAsync(Guid householdId, GrantDraft draft, CancellationToken ct = default);

    /// <summary>Deletes a grant that has no executions yet. Refuses with <c>Stock.Grant.HasVested</c> once any vest is realised — a grant with history is what ISaleEligibility derives from (docs/features/util-equity-phase-25.md.phase22/§4.10).</summary>
    Task DeleteAsync(Guid householdId, Guid grantId, CancellationToken ct = default);

    /// <summary>The record-in-one-tap write (FR-EQ-2.1). Returns the new execution's id.</summary>
    Task<Guid> RecordVestAsync(Guid householdId, Guid vestId, VestExecution execution, CancellationToken ct = default);

    /// <summary>Route-shape undo (P5.3/P1-2): shares/top-ups get a compensating REVERSE journal and SCHEDULE the coupled instance Done→Unmatched when it exists (P1-2) — deleting would erase the rule's occupied slot; vest-leg cash SCHEDULES its mint via <c>IEquityCashLegInstance.ScheduleMintAsync</c> (the instance is the entity — P1-3), so every undo shape defers its heavy settlement cleanup to a queued job (P5.3) rather than running inline; manual/import legs delete their own journal rows. Every path is a real entity delete — VestLot AND VestRecord both, NEVER soft-delete (clean-architecture.md §3.2 Rule 3: only the event-sourced HoldingState carries IsArchived) — enqueues the lot-recompute drain, and is re-drivable to completion (ADR-022 — a replay must never lose undo results).</summary>
    Task UndoVestAsync(Guid householdId, Guid vestId, CancellationToken ct = default);

    /// <summary>Terminal cancel (E1): removes every still-Scheduled vest — undoing any record-one-tap journals the CHOSEN way per leg via the SAME undo <see cref="UndoVestAsync"/> uses — with all linked instances, in ONE transaction (E2 — teardown the optional modules alone provide). Refuses with the <c>Stock.Grant.CannotCancel</c> structured reason when the module is present and refuses.</summary>
    Task CancelAsync(Guid householdId, Guid grantId, CancellationToken ct = default);
}
