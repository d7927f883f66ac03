using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>An unapplied write the user can confirm or decline.</summary>
public sealed record AssistantProposal(string Kind, string Title, string Arguments, ProposalState State = ProposalState.Open)
{
    /// <summary>
    /// Parses Arguments again on every read, and blank or whitespace-only input yields an empty
    /// JSON object. Malformed JSON throws JsonException here, not when the record is built.
    /// </summary>
    public System.Text.Json.JsonElement Args =>
        System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(Arguments) ? "{}" : Arguments).RootElement;
}

public sealed record AssistantConversationSummary(Guid Id, string Title, DateTimeOffset LastMessageUtc);

public sealed record AssistantMessageDto(
    Guid Id,
    ChatRole Role,
    string Content,
    IReadOnlyList<AssistantToolUse> Tools,
    IReadOnlyList<AssistantProposal> Proposals,
    string? PageContext,
    string? Source,
    DateTimeOffset CreatedUtc);

/// <summary>Streamed to the client as the assistant works a question.</summary>
public abstract record AssistantEvent;
public sealed record AssistantTextDelta(string Text) : AssistantEvent;  // append to the reply text
/// <summary>
/// Sent before streaming a replacement reply, so deltas received before it must be dropped.
/// </summary>
public sealed record AssistantTextReset : AssistantEvent;               // discard the reply text so far
public sealed record AssistantStatus(string Text) : AssistantEvent;     // e.g. a tool is now running
public sealed record AssistantToolUsed(AssistantToolUse Tool) : AssistantEvent;
public sealed record AssistantProposed(AssistantProposal Proposal) : AssistantEvent;
/// <summary>
/// The final event for a reply, carrying the stored message and the conversation it was saved
/// under.
/// </summary>
public sealed record AssistantCompleted(Guid ConversationId, AssistantMessageDto Message) : AssistantEvent;
