using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Assistant;

/// <summary>What one run of the agent leaves to be stored: the answer, the tools that answered, the proposals.</summary>
public sealed class AssistantRunResult
{
    public string Answer { get; set; } = "";
    public List<AssistantToolUse> Tools { get; } = [];
    public List<AssistantProposal> Proposals { get; } = [];
}

/// <summary>
/// The tool-calling loop: the model replies; tool calls in the reply are run and their results go
/// back as the next turn, until the model answers without a call.
/// </summary>
public sealed class AssistantAgent(IAssistantModel model)
{
    /// <summary>Model turns in one run, so a model that keeps calling tools still ends.</summary>
    public const int MaxSteps = 6;

    /// <summary>The generation budget of one model turn; a propose_import with every row needs room.</summary>
    public const int MaxTokens = 2048;

    public async IAsyncEnumerable<AssistantEvent> RunAsync(AssistantPrompt prompt, IReadOnlyList<AssistantTurn> recent,
        string question, AssistantTools tools, AssistantRunResult run, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var turns = new List<AssistantTurn>(recent) { new(ChatRole.User, question) };
        var status = new Status();
        Task<bool>? waiting = null;
        for (var step = 0; step < MaxSteps; step++)
        {
            var reply = new StringBuilder();
            var sent = new StringBuilder();
            // Set once a call shows after text, so nothing more of this turn is streamed.
            var held = false;
            await using (var pieces = model.StreamAsync(prompt, turns, MaxTokens, status, ct).GetAsyncEnumerator(ct))
            {
                while (true)
                {
                    // What the model reports while it loads is shown as it comes, not with the first piece.
                    var next = pieces.MoveNextAsync().AsTask();
                    while (await Task.WhenAny(next, waiting ??= status.Reader.WaitToReadAsync(ct).AsTask()) != next)
                    {
                        ct.ThrowIfCancellationRequested();
                        waiting = null;
                        while (status.Reader.TryRead(out var s)) yield return new AssistantStatus(s);
                    }
                    if (!await next) break;

                    reply.Append(pieces.Current);
                    // Text streams as it comes unless it may be a tool call, which is kept back until
                    // the reply is whole.
                    var visible = ToolCallParser.StripThink(reply.ToString());
                    held |= ToolCallParser.LooksLikeCall(visible);
                    if (held || sent.Length == 0 && ToolCallParser.MayBecomeCall(visible)) continue;
                    var safe = Safe(visible);
                    if (safe <= sent.Length) continue;
                    yield return new AssistantTextDelta(visible[sent.Length..safe]);
                    sent.Append(visible[sent.Length..safe]);
                }
            }

            var (calls, text) = ToolCallParser.Parse(reply.ToString());
            if (calls.Count == 0)
            {
                // The answer: what was held back follows what was streamed, or replaces it when
                // the two no longer line up.
                if (!text.StartsWith(sent.ToString(), StringComparison.Ordinal))
                {
                    yield return new AssistantTextReset();
                    sent.Clear();
                }
                if (text.Length > sent.Length) yield return new AssistantTextDelta(text[sent.Length..]);
                run.Answer = text;
                yield break;
            }

            // Text before a call is the model thinking aloud; the answer after the tools replaces it.
            if (sent.Length > 0) yield return new AssistantTextReset();
            turns.Add(new(ChatRole.Assistant, ToolCallParser.StripThink(reply.ToString())));
            var responses = new StringBuilder();
            foreach (var call in calls)
            {
                ct.ThrowIfCancellationRequested();
                var label = AssistantTools.Label(call.Name, call.Arguments);
                yield return new AssistantStatus(label + "…");
                var before = tools.Proposals.Count;
                responses.Append("<tool_response>\n").Append(await tools.RunAsync(call.Name, call.Arguments)).Append("\n</tool_response>\n");
                // A name the model made up answered nothing, so it gets no chip.
                if (tools.All.Any(t => t.Name == call.Name))
                {
                    var use = new AssistantToolUse(call.Name, label);
                    if (!run.Tools.Contains(use)) run.Tools.Add(use);
                    yield return new AssistantToolUsed(use);
                }
                foreach (var proposal in tools.Proposals.Skip(before).ToList())
                {
                    run.Proposals.Add(proposal);
                    yield return new AssistantProposed(proposal);
                }
            }
            // The results go back as the user's turn, the way the model was trained to read them.
            turns.Add(new(ChatRole.User, responses.ToString().TrimEnd()));
        }

        run.Answer = "I could not finish looking that up. Try asking about one thing at a time.";
        yield return new AssistantTextDelta(run.Answer);
    }

    /// <summary>Where the text can be streamed up to: a trailing '&lt;' or '`' may be the start of a call tag or fence.</summary>
    private static int Safe(string text)
    {
        var cut = text.LastIndexOfAny(['<', '`']);
        return cut >= 0 && text.Length - cut < 16 ? cut : text.Length;
    }

    /// <summary>Status lines the model reports from any thread, read by the loop between pieces.</summary>
    private sealed class Status : IProgress<string>
    {
        private readonly Channel<string> _lines = Channel.CreateUnbounded<string>();
        public ChannelReader<string> Reader => _lines.Reader;
        public void Report(string value) => _lines.Writer.TryWrite(value);
    }
}
