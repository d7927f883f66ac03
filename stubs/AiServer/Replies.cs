// Stand-in for a language model's answers: each reply is computed from the request alone, with no
// reply written for a particular question.
// - json_schema requests: an object of the schema the request carries, every value null and every array empty;
// - a chat whose system message lists <tools>: one <tool_call> to the listed tool whose name shares the most
//   words (or word stems) with the question, with no arguments, or a plain reply naming the tools when none
//   shares a word; after a <tool_response>, a reply restating that result;
// - a chat over document pages ("--- Page N ---"): the page's sentence that shares the most words with the
//   question, with its [p.N].
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TeldaRex.AiServer;

public static partial class Replies
{
    public sealed record Message(string Role, string Content);

    /// <summary>A message's content: a string, or the text of its parts.</summary>
    public static string Text(JsonNode? content) => content switch
    {
        JsonValue v => (string?)v ?? "",
        JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"] ?? "")),
        _ => "",
    };

    /// <summary>The schema's properties, arrays empty and everything else null.</summary>
    public static JsonObject Empty(JsonObject schema)
    {
        var result = new JsonObject();
        foreach (var (name, property) in schema["properties"] as JsonObject ?? [])
        {
            var type = property?["type"];
            var isArray = type is JsonArray types ? types.Any(t => (string?)t == "array") : (string?)type == "array";
            result[name] = isArray ? new JsonArray() : null;
        }
        return result;
    }

    public static string Chat(IReadOnlyList<Message> messages)
    {
        var system = messages.FirstOrDefault(m => m.Role == "system")?.Content ?? "";
        var question = messages.LastOrDefault(m => m.Role == "user")?.Content ?? "";
        if (ToolsRegex().Match(system) is { Success: true } block)
        {
            if (question.StartsWith("<tool_response>", StringComparison.Ordinal))
            {
                var called = messages.LastOrDefault(m => m.Role == "assistant")?.Content ?? "";
                return Restate(NameRegex().Match(called).Groups[1].Value, question);
            }
            var tools = block.Groups[1].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => (string?)JsonNode.Parse(line)?["function"]?["name"] ?? "").Where(n => n.Length > 0).ToList();
            var asked = Stems(question);
            var best = tools.Select(t => (Name: t, Shared: Stems(t.Replace('_', ' ')).Count(asked.Contains)))
                .OrderByDescending(t => t.Shared).FirstOrDefault();
            return best.Shared > 0
                ? "<tool_call>\n" + JsonSerializer.Serialize(new { name = best.Name, arguments = new { } }) + "\n</tool_call>"
                : "I can look these up: " + string.Join(", ", tools) + ". Ask about one of them.";
        }

        var pages = messages.Where(m => m.Role == "user").SelectMany(m => PageRegex().Matches(m.Content)).ToList();
        if (pages.Count > 0)
        {
            var words = Stems(question);
            var best = pages
                .SelectMany(p => SentenceRegex().Split(p.Groups[2].Value).Select(s => (Page: p.Groups[1].Value, Text: s.Trim())))
                .Select(s => (s.Page, s.Text, Shared: Stems(s.Text).Count(words.Contains)))
                .OrderByDescending(s => s.Shared).FirstOrDefault();
            return best.Shared > 0 ? $"{best.Text} [p.{best.Page}]" : "The pages do not say.";
        }
        return "There are no tools or document pages in this request to answer from.";
    }

    /// <summary>Each tool response's JSON, told back as a list: plain values as they are, lists of rows one row a line.</summary>
    private static string Restate(string tool, string responses)
    {
        var lines = new List<string> { $"From {(tool.Length > 0 ? tool : "the tool")}:" };
        foreach (Match m in ResponseRegex().Matches(responses))
        {
            try
            {
                using var doc = JsonDocument.Parse(m.Groups[1].Value);
                Lines(doc.RootElement, "", lines);
            }
            catch (JsonException) { lines.Add("- " + m.Groups[1].Value.Trim()); }
        }
        return string.Join("\n", lines.Take(40));
    }

    private static void Lines(JsonElement e, string label, List<string> lines)
    {
        if (e.ValueKind != JsonValueKind.Object) { lines.Add($"- {label}{Plain(e)}"); return; }
        foreach (var p in e.EnumerateObject())
        {
            var name = label + p.Name.Replace('_', ' ');
            if (p.Value.ValueKind == JsonValueKind.Object) Lines(p.Value, name + " ", lines);
            else if (p.Value.ValueKind != JsonValueKind.Array) lines.Add($"- {name}: {Plain(p.Value)}");
            else if (p.Value.GetArrayLength() == 0) lines.Add($"- {name}: none");
            else foreach (var item in p.Value.EnumerateArray()) lines.Add($"- {name}: {Plain(item)}");
        }
    }

    private static string Plain(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString()!,
        JsonValueKind.Null => "none",
        JsonValueKind.Object => string.Join(", ", e.EnumerateObject().Select(p => $"{p.Name.Replace('_', ' ')} {Plain(p.Value)}")),
        JsonValueKind.Array => string.Join(", ", e.EnumerateArray().Select(Plain)),
        _ => e.GetRawText(),
    };

    private static readonly HashSet<string> Common =
        ["the", "and", "for", "are", "was", "what", "how", "much", "many", "did", "does", "this", "that", "with", "from", "have", "has", "you", "your", "can", "get"];

    /// <summary>Words of three letters or more, less the commonest, cut to a rough stem (spending, spend -> spend).</summary>
    private static HashSet<string> Stems(string text) => [.. WordRegex().Matches(text.ToLowerInvariant())
        .Select(m => m.Value).Where(w => w.Length >= 3 && !Common.Contains(w)).Select(Stem)];

    private static string Stem(string w)
    {
        if (w.EndsWith("ies") && w.Length > 4) w = w[..^3] + "y";
        foreach (var end in new[] { "ing", "ed", "s" })
            if (w.EndsWith(end) && w.Length - end.Length >= 3) { w = w[..^end.Length]; break; }
        return w.Length > 3 && w.EndsWith('e') ? w[..^1] : w;
    }

    [GeneratedRegex(@"<tools>\n(.*?)</tools>", RegexOptions.Singleline)]
    private static partial Regex ToolsRegex();

    [GeneratedRegex(@"""name""\s*:\s*""([^""]+)""")]
    private static partial Regex NameRegex();

    [GeneratedRegex(@"<tool_response>(.*?)</tool_response>", RegexOptions.Singleline)]
    private static partial Regex ResponseRegex();

    [GeneratedRegex(@"--- Page (\d+) ---\s*(.*?)(?=--- Page \d+ ---|\z)", RegexOptions.Singleline)]
    private static partial Regex PageRegex();

    [GeneratedRegex(@"(?<=[.!?])\s+|\n+")]
    private static partial Regex SentenceRegex();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordRegex();
}
