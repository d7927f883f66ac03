using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

/// <summary>One turn of the policy-coverage conversation.</summary>
public sealed record ChatTurn(ChatRole Role, string Content);
