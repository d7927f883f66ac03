/*
 * Stores lists as camel-case JSON, with enums as camel-case strings, and reads them back. An empty
 * list is written as null, and null, blank or malformed JSON reads back as an empty list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TeldaRex.Application.Assistant;

internal static class AssistantJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public static string? Write<T>(IReadOnlyList<T> items)
    {
        return items.Count == 0 ? null : JsonSerializer.Serialize(items, Options);
    }

    public static IReadOnlyList<T> Read<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<T>();
        }

        try
        {
            // A literal JSON null deserializes to null, which is also mapped to an empty list.
            return JsonSerializer.Deserialize<List<T>>(json, Options) ?? [];
        }
        catch (JsonException)
        {
            return Array.Empty<T>();
        }
    }

    public static string Compact(JsonNode? node)
    {
        // A null node yields an empty JSON object.
        return node?.ToJsonString() ?? "{}";
    }
}
