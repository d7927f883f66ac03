using TeldaRex.Application.Assistant;

namespace TeldaRex.Tests.Assistant;

public class ToolCallParserTests
{
    [Fact]
    public void A_reply_without_a_call_is_all_text()
    {
        // Prose, with the think block dropped; JSON inside prose is not a call.
        var (calls, text) = ToolCallParser.Parse("<think>they want the rule</think>Use {\"name\": \"get_accounts\"} to list them.");
        Assert.Empty(calls);
        Assert.Equal("Use {\"name\": \"get_accounts\"} to list them.", text);

        // A call inside an unclosed think block is the model thinking, not calling.
        (calls, text) = ToolCallParser.Parse("Let me check.<think><tool_call>{\"name\": \"get_accounts\"}</tool_call>");
        Assert.Empty(calls);
        Assert.Equal("Let me check.", text);
    }

    [Fact]
    public void Broken_call_json_is_repaired_when_it_can_be_and_dropped_when_not()
    {
        // Curly quotes, a doubled quote and trailing commas are what small models get wrong.
        var (calls, text) = ToolCallParser.Parse(
            "<tool_call>{“name”: \"\"get_spending\", \"arguments\": {\"from\": \"2025-03-01\", \"category\": \"\",},}</tool_call>");
        var call = Assert.Single(calls);
        Assert.Equal("get_spending", call.Name);
        Assert.Equal("{\"from\":\"2025-03-01\",\"category\":\"\"}", call.Arguments);
        Assert.Equal("", text);

        // Beyond repair: unbalanced braces, no name, an empty name, a name that is not a string,
        // and a top-level array. None is a call, and a bare object that fails stays as text.
        foreach (var broken in new[]
        {
            "<tool_call>{\"name\": \"get_accounts\", \"arguments\": {}</tool_call>",
            "<tool_call>{\"arguments\": {\"from\": \"2025-03-01\"}}</tool_call>",
            "<tool_call>{\"name\": \"\"}</tool_call>",
            "```json\n{\"name\": 7}\n```",
            "<tool_call>[{\"name\": \"get_accounts\"}]</tool_call>",
            "{\"name\": \"get_accounts\", \"arguments\":",
        })
        {
            (calls, text) = ToolCallParser.Parse(broken);
            Assert.Empty(calls);
            Assert.Equal(broken, text);
        }
    }

    [Fact]
    public void Several_calls_come_back_in_order_and_tags_win_over_fences()
    {
        var (calls, text) = ToolCallParser.Parse("""
            I will look at both.
            <tool_call>{"name": "get_accounts"}</tool_call>
            <function_call>{"name": "find_transactions", "parameters": {"text": "zomato"}}</function_call>
            <tool_call>{"name": "get_loans", "arguments": </tool_call>
            <tool_call>{"name": " get_net_worth ", "arguments": "{\"as_of\": \"today\"}"}</tool_call>
            ```json
            {"name": "get_goals"}
            ```
            """);
        Assert.Equal(
            [new("get_accounts", "{}"), new("find_transactions", "{\"text\":\"zomato\"}"), new ParsedToolCall("get_net_worth", "{\"as_of\": \"today\"}")],
            calls);
        // The broken tag and the fence are removed with the good ones; the prose before them stays.
        Assert.Equal("I will look at both.", text);

        // With no tag, every fenced call counts.
        (calls, text) = ToolCallParser.Parse("```tool_call\n{\"name\": \"get_bills\", \"arguments\": {\"days_ahead\": 7}}\n```\n```\n{\"name\": \"get_budgets\"}\n```");
        Assert.Equal([new("get_bills", "{\"days_ahead\":7}"), new ParsedToolCall("get_budgets", "{}")], calls);
        Assert.Equal("", text);
    }
}
