using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Insurance;

/// <summary>One message in a policy-coverage conversation. Assistant messages carry citations pointing to the source.</summary>
public sealed record PolicyChatMessageDto(
    Guid Id,
    TeldaRex.Domain.Enums.ChatRole Role,
    string Content,
    IReadOnlyList<PageCitation> Citations,
    string? Source,
    DateTimeOffset At);
