namespace TeldaRex.Application.Assistant;

/// <summary>Where the owner has got to with a proposal the assistant made.</summary>
public enum ProposalState
{
    /// <summary>
    /// These states run from Open to Opened or Dismissed, and Open is the zero default for a new
    /// proposal.
    /// </summary>
    Open,
    Opened,
    Dismissed,
}

/// <summary>
/// Answers in plain words from a compact review of the household's figures, against the
/// owner's own local language model.
/// </summary>
public interface IAssistantService
{
    /// <summary>The injected engine — asked whether a model is available.</summary>
    IAssistantModel Model { get; }

    /// <summary>
    /// Every call is scoped by householdId, so a conversation id from another household does not
    /// resolve.
    /// </summary>
    Task<IReadOnlyList<AssistantConversationSummary>> ListAsync(Guid householdId, CancellationToken ct = default);
    Task<IReadOnlyList<AssistantMessageDto>> HistoryAsync(Guid householdId,
        Guid conversationId, CancellationToken ct = default);

    /// <summary>
    /// Answers a question, streamed. Pass <paramref name="conversationId"/> to continue a
    /// thread, or <c>null</c> to start one.
    /// </summary>
    IAsyncEnumerable<AssistantEvent> AskAsync(Guid householdId, Guid? conversationId,
        string question, PageContext page, bool webSearch, CancellationToken ct = default);

    Task RenameAsync(Guid householdId, Guid conversationId, string title, CancellationToken ct = default);
    Task DeleteAsync(Guid householdId, Guid conversationId, CancellationToken ct = default);
    Task DeleteAllAsync(Guid householdId, CancellationToken ct = default);
    /// <summary>
    /// index selects one proposal among those carried by the message with messageId.
    /// </summary>
    Task SetProposalStateAsync(Guid householdId, Guid messageId, int index,
        ProposalState state, CancellationToken ct = default);
}
