namespace TeldaRex.Application.Insurance;

/// <summary>
/// Phase 14.4, this phase's own per-document chat surface — deliberately
/// NOT the fixed phase-5 NL query window, and NOT the cross-domain
/// <c>chat.NlQuery</c> this spec rejected for phase 14 (ADR-039 §4.8's own
/// resolution). Storage is this module's own plain tables (§4.8's revised
/// storage decision); consent/source/clear all sit on this one surface.
/// </summary>
public interface IPolicyChatService
{
    /// <summary>True when the configured rung is on — the UI hides the drawer entirely otherwise (invariant 10, no dark affordance).</summary>
    bool IsAvailable { get; }

    /// <summary>"Cloud AI" / "local Ollama — &lt;model&gt;". Empty when not available.</summary>
    string SourceLabel { get; }

    /// <summary>The conversation's history (user + assistant turns, oldest first).</summary>
    Task<IReadOnlyList<PolicyChatMessageDto>> HistoryAsync(Guid householdId, Guid policyId, CancellationToken ct = default);

    /// <summary>
    /// Streams text chunks as the configured rung produces them, ending with
    /// the final persisted (sanitized) message. Persists the user's question
    /// BEFORE calling the model (resilience — a dropped call doesn't lose the
    /// text they typed) and the assistant turn AFTER, sanitized + labeled with
    /// <see cref="SourceLabel"/>. Cancels cleanly: partial text is discarded,
    /// the user's own question row stays.
    /// </summary>
    IAsyncEnumerable<string> AskAsync(Guid householdId, Guid policyId, string question, CancellationToken ct = default);

    /// <summary>
    /// Deletes the stored conversation for one policy. The drawer stays available afterwards as
    /// long as IsAvailable holds.
    /// </summary>
    Task ClearAsync(Guid householdId, Guid policyId, CancellationToken ct = default);
}
