using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeldaRex.Application.Assistant;

/// <summary>
/// A tool the assistant can call during an agentic turn.
/// </summary>
public sealed record AssistantTool(
    string Name,
    string Description,
    JsonObject Parameters,
    Func<JsonElement, Task<string>> Run);
