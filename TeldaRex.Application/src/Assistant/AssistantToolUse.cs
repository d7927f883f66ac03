namespace TeldaRex.Application.Assistant;

/// <summary>One tool call the user saw answered, for the "answered from" line under a reply.</summary>
public sealed record AssistantToolUse(string Name, string Label);
