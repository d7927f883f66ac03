using System.Text.RegularExpressions;
using TeldaRex.App.Services;
using TeldaRex.Application.Assistant;

namespace TeldaRex.App.Assistant;

/// <summary>
/// A network-free `IAssistantModel` for end-to-end runs.
///
/// Everything between a sentence in the panel and a number in the database is
/// still exercised here - the streaming frames, the second turn after a tool
/// call, the confirmation card - and only the *choice* of tool is fixed.
/// </summary>
public sealed partial class ScriptedAssistantModel : IAssistantModel
{
    public bool IsAvailable => true;
    public string? UnavailableReason => null;
    public string SourceLabel => "Scripted · end-to-end";
    public bool IsSlow => false;

    public async IAsyncEnumerable<string> StreamAsync(AssistantPrompt prompt,
        IReadOnlyList<AssistantTurn> turns, int maxTokens,
        IProgress<string>? status = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct = default)
    {
        var reply = Reply(prompt, turns);

        // Pretend to stream so the streaming code path is the real one, not the
        // blocking one.
        foreach (var piece in Pieces(reply))
        {
            ct.ThrowIfCancellationRequested();
            yield return piece;
            await Task.Delay(15, ct);
        }
    }

    static IEnumerable<string> Pieces(string text)
    {
        for (var i = 0; i < text.Length; i += 12)
            yield return text.Substring(i, Math.Min(12, text.Length - i));
    }

    /// <summary>
    /// The scripted reply for a turn.
    ///
    /// On the first turn of a chat it proposes a *tool call*, which is what the
    /// real model is told to do. On the second turn - after the tool result has
    /// come back - it answers, so the full loop is exercised end to end.
    ///
    /// Which tool it proposes is decided from the last user message, in the same
    /// dumb way a rule-based assistant would, which is exactly what makes it
    /// predictable for tests.
    /// </summary>
    internal static string Reply(AssistantPrompt prompt,
        IReadOnlyList<AssistantTurn> turns)
    {
        // Assumes at least one turn; an empty list throws here.
        var last = turns[^1].Content;

        // A tool result came back; turn it into prose, the way the real second
        // turn would.
        if (last.StartsWith("<tool_response>", StringComparison.Ordinal))
            return Answer(last);

        var q = last.ToLowerInvariant();
        var today = TodayIn(prompt.Context);

        // 1. Prepare a ledger edit - the confirmation-card path.
        if (AmountRegex().Match(q) is { Success: true } m
            && (q.Contains("spent") || q.Contains("paid")))
        {
            // Prefers a credit-card account, then any account, then an empty name when the context
            // lists none.
            var account = FirstAccount(prompt.Context, "CreditCard")
                ?? FirstAccount(prompt.Context, null) ?? "";
            return Call("propose_transaction", new
            {
                account,
                date = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                amount = decimal.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                direction = "out",
                description = q.Contains("lunch") ? "Lunch" : "Expense",
            });
        }

        // 2. An analytical query - the get_spending tool.
        if (q.Contains("spend") || q.Contains("spent"))
        {
            // The whole previous month: for a context date of 2025-03-14 this gives from
            // 2025-02-01 and to 2025-02-28.
            var from = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
            return Call("get_spending", new
            {
                from = from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                to = from.AddMonths(1).AddDays(-1)
                    .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                group_by = "category",
            });
        }

        // 3. Net worth.
        if (q.Contains("net worth"))
            return Call("get_net_worth", new { });

        return "I answer from your accounts, transactions, investments, loans "
             + "and policies. Ask about any of them.";
    }

    static string Call(string name, object arguments) =>
        "<tool_call>\n" + System.Text.Json.JsonSerializer.Serialize(
            new { name, arguments }) + "\n</tool_call>";

    /// <summary>A plain-English reading of a tool result, turn 2 of the loop.</summary>
    static string Answer(string toolResponse)
    {
        var json = toolResponse
            .Replace("<tool_response>", "").Replace("</tool_response>", "").Trim();
        // Parse throws on a malformed tool response; nothing here catches it.
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.TryGetProperty("result", out var status)
            && status.GetString() == "prepared")
            return $"It is ready for you to confirm: "
                 + $"**{root.GetProperty("title").GetString()}**. "
                 + "Nothing is saved until you press Save.";

        // A spending result is recognised by group_by; its total is total_spent_inr, while net
        // worth's is total.
        if (root.TryGetProperty("group_by", out _))
        {
            var groups = root.GetProperty("groups");
            // An empty groups array gives a default element whose kind is Undefined, so the "most
            // of it" line is left out.
            var top = groups.EnumerateArray().FirstOrDefault();
            var extra = top.ValueKind == System.Text.Json.JsonValueKind.Object
                ? $"\n\n- Most of it went on **{top.GetProperty("key").GetString()}**: "
                  + Inr(top.GetProperty("amount_inr").GetDecimal())
                : "";
            return $"You spent **{Inr(root.GetProperty("total_spent_inr").GetDecimal())}** "
                 + $"from {root.GetProperty("from").GetString()} to "
                 + $"{root.GetProperty("to").GetString()}.{extra}";
        }

        if (root.TryGetProperty("total", out var total))
            return $"Your net worth is **{Inr(total.GetDecimal())}** today.";

        if (root.TryGetProperty("error", out var error))
            return $"That did not work: {error.GetString()}";

        return "Here is what I found.";
    }

    static string Inr(decimal v) => Money.Inr0(v);

    // ── Reading the date from the prompt context ───────────────────────────
    //
    // The context carries the date the ledger is read at, in parentheses;
    // without one, today's date is used.
    private static DateOnly TodayIn(string context)
    {
        // Takes the first parenthesised yyyy-MM-dd anywhere in the context.
        var m = TodayRegex().Match(context);
        return m.Success
            ? DateOnly.ParseExact(m.Groups[1].Value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture)
            : DateOnly.FromDateTime(DateTime.Today);
    }

    private static string? FirstAccount(string context, string? type)
    {
        // The account list is the first line starting `Accounts: `.
        var section = context.Split('\n')
            .FirstOrDefault(l => l.StartsWith("Accounts: ", StringComparison.Ordinal));
        if (section is null) return null;
        // Entries look like "Name (Type ...)" separated by "; ", with a trailing period trimmed
        // from the line.
        foreach (var entry in section["Accounts: ".Length..].TrimEnd('.').Split("; "))
        {
            var open = entry.IndexOf(" (", StringComparison.Ordinal);
            if (open < 0) continue;
            // The type check is a prefix match on the text after " (".
            if (type is not null
                && !entry[(open + 2)..].StartsWith(type, StringComparison.Ordinal))
                continue;
            // Returns the first match in listed order; an entry without " (" is skipped.
            return entry[..open];
        }
        return null;
    }

    [GeneratedRegex(@"\((\d{4}-\d{2}-\d{2})\)")]
    private static partial Regex TodayRegex();

    /// <summary>
    /// An optional ₹ or rs. prefix; group 1 is the bare number, parsed with the invariant culture.
    /// </summary>
    [GeneratedRegex(@"(?:₹|rs\.?\s*)?(\d+(?:\.\d+)?)")]
    private static partial Regex AmountRegex();
}
