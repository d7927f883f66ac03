using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>A single turn (user or assistant) in a conversation.</summary>
public class AssistantMessage : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Copied onto each turn so every message row can be scoped to its household without loading
    /// the conversation first.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid ConversationId { get; set; }
    public ChatRole Role { get; set; }
    public required string Content { get; set; }
    /// <summary>Tool calls executed for this turn, as JSON summaries.</summary>
    public string? ToolsJson { get; set; }
    /// <summary>Planned mutations awaiting confirmation, as JSON proposals.</summary>
    public string? ProposalsJson { get; set; }
    /// <summary>The UI page the user was on, e.g. "dashboard".</summary>
    public string? PageContext { get; set; }
    /// <summary>
    /// Free-form and nullable; nothing shown gives it a fixed set of values.
    /// </summary>
    public string? Source { get; set; }
    public AssistantConversation? Conversation { get; set; }
}
