namespace TeldaRex.Application.Ingestion;

/// <summary>
/// Writes a reviewed statement into the ledger: the app's official transactions
/// (both legs of a transfer, pending ones skipped) with merchant resolution and
/// dedup.
/// </summary>
public interface IStatementCommitService
{
    /// <summary>
    /// Commits the reviewed statement against the user's chosen existing account
    /// <paramref name="accountId"/> (the wizard's
    /// account-pick step). The account must own the statement's detected bank +
    /// account number (the service verifies and throws if not). Idempotent: a
    /// re-run adds nothing beyond what's already there.
    /// </summary>
    /// <param name="importId">The staged <c>StatementImport</c> the review belongs to.</param>
    /// <param name="reviewed">The user's reviewed extraction.</param>
    /// <param name="accountId">The account to import into (the wizard's account dropdown).</param>
    /// <param name="keepFrom">
    /// Import only movements on/after this date — the
    /// wizard's optional "start from" cut. Null imports the whole statement
    /// (prior behaviour).
    /// </param>
    Task<CommitReport> CommitAsync(Guid importId, ExtractedStatement reviewed, Guid accountId, CancellationToken ct = default, DateOnly? keepFrom = null);

    /// <summary>
    /// Backdate this account's synthetic opening lot (created at
    /// ₹0 / first activity) to the given baseline — the user-confirmed
    /// "reconstruct the past balances" step after a cut-off import.
    /// </summary>
    Task ApplyBaselineAsync(Guid accountId, DateOnly cutoff, decimal opening, CancellationToken ct = default);
}
