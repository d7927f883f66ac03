using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Entities;

/// <summary>One conversation with the assistant and the messages exchanged in it.</summary>
public class AssistantConversation : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }

    /// <summary>The conversation's title.</summary>
    public required string Title { get; set; }

    /// <summary>
    /// The time of the latest message, kept on the conversation itself so conversations can be
    /// ordered without loading Messages.
    /// </summary>
    public DateTimeOffset LastMessageUtc { get; set; }

    public List<AssistantMessage> Messages { get; set; } = [];
}
