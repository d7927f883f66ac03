namespace TeldaRex.Application.Insurance;

/// <summary>
/// The per-document policy chat surface — deliberately
/// NOT the fixed NL query window, and NOT a cross-domain
/// chat. Storage is this module's own plain tables;
/// consent/source/clear all sit on this one surface.
/// </summary>
public interface IPolicyChatService
{
    /// <summary>True when the configured rung is on — the UI hides the drawer entirely otherwise (no dark affordance).</summary>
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
