namespace TeldaRex.Application.Insurance;

/// <summary>
/// The insurance module's own AI rung — the
/// <c>Plans.IPaymentPlanAi</c> shape: NOT routed through the statement
/// pipeline's <c>IAiExtractor</c> (insurance isn't a statement format;
/// the payment-plan AI is kept apart the same way).
/// The consent chain applies unchanged — <see cref="IsEnabled"/> needs the
/// configured path to be set up (cloud → key present, local box →
/// endpoint present); text that leaves the device only ever left through
/// a path the user already switched on.
/// </summary>
public interface IInsuranceAi
{
    /// <summary>True when the configured rung can plausibly run right now (network up + key/endpoint present, per the consent chain).</summary>
    bool IsEnabled { get; }

    /// <summary>Human label for the review screen ("Cloud AI"). Empty when not enabled.</summary>
    string SourceLabel { get; }

    /// <summary>
    /// The page-selection ladder's size step:
    /// how much document text to include — every page when the document
    /// is small, ranked-then-trimmed when it isn't. Must satisfy the
    /// model's own context window; the fixed floor isn't the cap.
    /// </summary>
    int ContextBudgetChars { get; }

    /// <summary>
    /// Extracts a draft policy from the bounded context (first-N printed
    /// pages + a head/tail slice of the middle, per the escalation
    /// ladder). Throws <c>NoModel</c>/<c>ModelUnavailable</c> when
    /// unconfigured or unreachable — the caller then manual-entry-defaults,
    /// never guesses (mirrors <c>Plans.IPaymentPlanAi</c>).
    /// </summary>
    Task<InsurancePolicyDraft> ExtractAsync(IReadOnlyList<DocumentPageText> pages, CancellationToken ct = default);

    /// <summary>
    /// The streaming consumer — the
    /// NL-query window's first caller, deliberately NOT wired through the
    /// trace bridge. Yields text
    /// chunks as the configured rung produces them (token-by-token on a
    /// backend that supports it — Ollama/on-device are line-granular;
    /// cloud tokens). <paramref name="history"/> +
    /// <paramref name="context"/> are the caller's already-redacted, already-
    /// budgeted slice (the window itself, not this seam, owns redaction and budget).
    /// Respects the same consent chain as <see cref="ExtractAsync"/>;
    /// cancellation propagates, partial generation simply stops.
    /// </summary>
    IAsyncEnumerable<string> StreamAnswerAsync(string question, IReadOnlyList<ChatTurn> history, IReadOnlyList<DocumentPageText> context, CancellationToken ct = default);
}
