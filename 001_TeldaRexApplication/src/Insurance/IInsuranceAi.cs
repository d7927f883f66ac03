namespace TeldaRex.Application.Insurance;

/// <summary>
/// Phase 14 (ADR-039 §4.3), this phase's own AI rung — the phase-13.2
/// <c>Plans.IPaymentPlanAi</c> shape: NOT routed through the statement
/// pipeline's <c>IAiExtractor</c> (insurance isn't a statement format;
/// phase 13.2 already extracted this pattern's sibling the same way).
/// The consent chain applies unchanged — <see cref="IsEnabled"/> mirrors
/// <c>Web.Ai.LlmFactory.IsEnabled</c> (cloud → key present, local box →
/// endpoint present); text that leaves the device only ever left through
/// a path the user already switched on (data-privacy.md §5.1/§2.2).
/// </summary>
public interface IInsuranceAi
{
    /// <summary>True when the configured rung can plausibly run right now (network up + key/endpoint present, per the consent chain).</summary>
    bool IsEnabled { get; }

    /// <summary>Human label for the review screen ("Cloud AI"). Empty when not enabled.</summary>
    string SourceLabel { get; }

    /// <summary>
    /// The page-selection ladder's size step (phase 14.2, ADR-039 §4.6):
    /// how much document text to include — every page when the document
    /// is small, ranked-then-trimmed when it isn't. Must satisfy the
    /// model's own context window; the fixed floor (§4.3.5) isn't the cap.
    /// </summary>
    int ContextBudgetChars { get; }

    /// <summary>
    /// Extracts a draft policy from the bounded context (first-N printed
    /// pages + a head/tail slice of the middle, per the §4.3.5 escalation
    /// ladder). Throws <c>NoModel</c>/<c>ModelUnavailable</c> when
    /// unconfigured or unreachable — the caller then manual-entry-defaults,
    /// never guesses (mirrors phase 13.2's <c>Plans.IPaymentPlanAi</c>).
    /// </summary>
    Task<InsurancePolicyDraft> ExtractAsync(IReadOnlyList<DocumentPageText> pages, CancellationToken ct = default);

    /// <summary>
    /// Phase 14.4 (ADR-039 §4.8), the phase's own streaming consumer — the
    /// NL-query window's first caller, deliberately NOT wired through the
    /// phase-13.5 trace bridge that ADR-039 §4.8 deferred. Yields text
    /// chunks as the configured rung produces them (token-by-token on a
    /// backend that supports it — Ollama/on-device are line-granular, same
    /// as <c>OnDeviceNlQueryDrafter</c>; cloud tokens), sanitized per chunk
    /// via <c>NlQueryText.Sanitize</c>. <paramref name="history"/> +
    /// <paramref name="context"/> are the caller's already-redacted, already-
    /// budgeted slice (the window itself, not this seam, owns §4.5/§4.6).
    /// Respects the same consent chain as <see cref="ExtractAsync"/>;
    /// cancellation propagates, partial generation simply stops.
    /// </summary>
    IAsyncEnumerable<string> StreamAnswerAsync(string question, IReadOnlyList<ChatTurn> history, IReadOnlyList<DocumentPageText> context, CancellationToken ct = default);
}
