using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>A turn in a policy-document Q&amp;A conversation. Grounded in the policy's own text.</summary>
public class PolicyChatMessage : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// Scoped to one policy, unlike assistant messages, which belong to a conversation.
    /// </summary>
    public Guid HouseholdId { get; set; }
    public Guid PolicyId { get; set; }
    public ChatRole Role { get; set; }
    public required string Content { get; set; }
    /// <summary>
    /// JSON pointing at the passages the answer was based on.
    /// </summary>
    public string? CitationsJson { get; set; }
    /// <summary>
    /// Free-form and nullable, as on AssistantMessage.
    /// </summary>
    public string? Source { get; set; }
    public InsurancePolicy? Policy { get; set; }
}
