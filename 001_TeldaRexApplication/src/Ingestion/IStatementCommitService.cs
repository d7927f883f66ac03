namespace TeldaRex.Application.Ingestion;

/// <summary>
/// Writes a reviewed statement into the ledger — architecture.md §5.1 step 7e.
/// Phase 5 of the statement-import roadmap wired the persistence + dedup the
/// phase-4 service step deferred; this writes the app's official transactions
/// (both legs of a transfer, pending ones skipped) with merchant resolution and
/// dedup.
/// </summary>
public interface IStatementCommitService
{
    /// <summary>
    /// Commits the reviewed statement against the user's chosen existing account
    /// <paramref name="accountId"/> (architecture.md §5.1 step 7e — the wizard's
    /// account-pick step). The account must own the statement's detected bank +
    /// account number (the service verifies and throws if not). Idempotent: a
    /// re-run adds nothing beyond what's already there.
    /// </summary>
    /// <param name="importId">The staged <c>StatementImport</c> the review belongs to.</param>
    /// <param name="reviewed">The user's reviewed extraction.</param>
    /// <param name="accountId">The account to import into (the wizard's account dropdown).</param>
    /// <param name="keepFrom">
    /// ADR-030 (phase 13.1): import only movements on/after this date — the
    /// wizard's optional "start from" cut. Null imports the whole statement
    /// (prior behaviour).
    /// </param>
    Task<CommitReport> CommitAsync(Guid importId, ExtractedStatement reviewed, Guid accountId, CancellationToken ct = default, DateOnly? keepFrom = null);

    /// <summary>
    /// ADR-030: backdate this account's synthetic opening lot (created at
    /// ₹0 / first activity) to the given baseline — the user-confirmed
    /// "reconstruct the past balances" step after a cut-off import.
    /// </summary>
    Task ApplyBaselineAsync(Guid accountId, DateOnly cutoff, decimal opening, CancellationToken ct = default);
}
