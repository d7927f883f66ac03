using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TeldaRex.Application.Assistant;

/// <summary>One tool call read out of a reply: the tool's name and its arguments as JSON text.</summary>
public sealed record ParsedToolCall(string Name, string Arguments);

/// <summary>Pulls tool calls out of a model reply: <tool_call>{...}</tool_call>, ```tool_call``` fences, or a bare JSON object.</summary>
public static partial class ToolCallParser
{
    /// <summary>
    /// Tagged calls win; fences and a bare object are tried only when no tag parsed. Text is the
    /// reply with think blocks and call blocks removed.
    /// </summary>
    public static (IReadOnlyList<ParsedToolCall> Calls, string Text) Parse(string reply)
    {
        var calls = new List<ParsedToolCall>();
        var text = StripThink(reply);

        foreach (Match m in ToolCallRegex().Matches(text))
            if (TryParse(m.Groups[1].Value, out var c)) calls.Add(c);

        if (calls.Count == 0)
        {
            foreach (Match m in FenceRegex().Matches(text))
                if (TryParse(m.Groups[1].Value, out var c)) calls.Add(c);

            var trimmed = text.Trim();
            // A bare object counts only if the whole trimmed reply starts with a brace, so JSON
            // inside prose is left as text.
            if (calls.Count == 0 && trimmed.StartsWith('{') && TryParse(trimmed, out var bare)) calls.Add(bare);
        }

        if (calls.Count == 0) return (calls, text);
        var cleaned = FenceRegex().Replace(ToolCallRegex().Replace(text, ""), "").Trim();
        // If what remains still opens with a brace it is leftover call JSON, not prose, so no text
        // is returned.
        return (calls, cleaned.StartsWith('{') ? "" : cleaned);
    }

    /// <summary>True once the text looks like a tool-call block, so the caller can buffer it instead of
    /// streaming it as text. Not a binding judgement — that needs the parse to succeed.</summary>
    public static bool LooksLikeCall(string text) =>
        text.Contains("<tool_call>") || text.Contains("<function_call>") || text.Contains("```tool_call") ||
        text.TrimStart().StartsWith('{') && text.Contains("\"name\"");

    /// <summary>True while the text could still BECOME a tool call as more arrives — including inside a
    /// &lt;think&gt; block, so a model that thinks before its call keeps its call out of the visible reply.</summary>
    public static bool MayBecomeCall(string text)
    {
        var t = text.TrimStart();
        if (t.Length == 0) return true;
        // Compares only as many characters as the tag has, so a partial prefix like "<tool" still
        // counts while streaming.
        if ("<tool_call>".StartsWith(t[..Math.Min(t.Length, 11)], StringComparison.Ordinal) ||
            "<function_call>".StartsWith(t[..Math.Min(t.Length, 15)], StringComparison.Ordinal) ||
            t.StartsWith('{') || t.StartsWith("```", StringComparison.Ordinal)) return true;
        if (t.Length < 3 && "```".StartsWith(t, StringComparison.Ordinal)) return true;
        return t.StartsWith("<think>", StringComparison.Ordinal) || t.Length < 7 && "<think>".StartsWith(t, StringComparison.Ordinal);
    }

    /// <summary>Fixes the breakage small models put in tool-call JSON — curly quotes, doubled quotes
    /// and trailing commas — which real JSON parsers then reject outright.</summary>
    public static string RepairJson(string json)
    {
        var repaired = json.Replace('“', '"').Replace('”', '"');
        // Only a doubled quote before a letter or underscore is collapsed, so an empty string
        // value followed by a comma stays intact.
        repaired = DoubledQuoteRegex().Replace(repaired, "\"");
        // Keeps the closing brace or bracket via $1 and drops the comma before it.
        return TrailingCommaRegex().Replace(repaired, "$1");
    }

    public static string StripThink(string text) =>
        OpenThinkRegex().Replace(ThinkRegex().Replace(text, ""), "").Trim();

    /// <summary>
    /// Exact parse first so valid JSON is never altered by the repair.
    /// </summary>
    private static bool TryParse(string json, out ParsedToolCall call)
        => TryParseExact(json, out call) || TryParseExact(RepairJson(json), out call);

    private static bool TryParseExact(string json, out ParsedToolCall call)
    {
        call = new ParsedToolCall("", "{}");
        try
        {
            var node = JsonNode.Parse(json.Trim());
            // A missing, non-string or empty name rejects the call.
            if ((node?["name"] as JsonValue)?.TryGetValue<string>(out var name) != true || name!.Length == 0) return false;
            var args = node!["arguments"] ?? node["parameters"];
            // Arguments given as a JSON string are passed through as that string; objects are
            // re-serialized; absent arguments become "{}".
            var argsJson = (args as JsonValue)?.TryGetValue<string>(out var s) == true ? s! : args?.ToJsonString() ?? "{}";
            call = new ParsedToolCall(name.Trim(), argsJson);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return false; }
    }

    [GeneratedRegex("<(?:tool_call|function_call)>\\s*([\\s\\S]*?)\\s*</(?:tool_call|function_call)>")]
    private static partial Regex ToolCallRegex();

    [GeneratedRegex("```(?:json|tool_call|tool_code)?\\s*(\\{[\\s\\S]*?\\})\\s*```")]
    private static partial Regex FenceRegex();

    [GeneratedRegex("<think>[\\s\\S]*?</think>")]
    private static partial Regex ThinkRegex();

    [GeneratedRegex("<think>[\\s\\S]*$")]
    private static partial Regex OpenThinkRegex();

    [GeneratedRegex(",\\s*([}\\]])")]
    private static partial Regex TrailingCommaRegex();

    [GeneratedRegex("\"\"(?=[A-Za-z_])")]
    private static partial Regex DoubledQuoteRegex();
}
