using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TeldaRex.Application.Assistant;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// The assistant run on this device: the downloaded model file opened through the local runtime,
/// prompted in the ChatML form Qwen3 was trained on. One session is kept open, and what it already
/// holds is reused, so a turn only reads what is new since the last.
/// </summary>
public sealed class LocalAssistantModel(ILocalLanguageModel runtime, IAssistantModelFiles files) : IAssistantModel, IDisposable
{
    /// <summary>One stretch of the prompt: the markers are read as control tokens, the text never is.</summary>
    private sealed record Part(string Head, string Text, string Tail);

    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>The parts the session holds, each with the session position after it.</summary>
    private readonly List<(Part Part, int End)> _held = [];
    private ILanguageModelSession? _session;
    private string? _openPath;

    public bool IsAvailable => runtime.IsAvailable && files.ReadyModelPath is not null;

    public string? UnavailableReason =>
        !runtime.IsAvailable ? "This build cannot run the assistant on this device. Choose a local server or Cloud under Settings → AI."
        : files.ReadyModelPath is null ? $"{files.Spec.Name} is not downloaded yet. Download it under Settings → AI."
        : null;

    public string SourceLabel => $"On this device · {files.Spec.Name}";

    public bool IsSlow => files.IsPhone;

    public async IAsyncEnumerable<string> StreamAsync(AssistantPrompt prompt, IReadOnlyList<AssistantTurn> turns, int maxTokens,
        IProgress<string>? status = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        if (!IsAvailable) throw new InvalidOperationException(UnavailableReason);
        // One session holds one conversation, so a second question waits for the first.
        await _gate.WaitAsync(ct);
        try
        {
            var session = await SessionAsync(status, ct);
            await SyncAsync(session, Fit(session, prompt, turns, maxTokens), ct);
            await foreach (var piece in session.GenerateAsync(maxTokens, new Sampling(), ct))
                yield return piece;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ILanguageModelSession> SessionAsync(IProgress<string>? status, CancellationToken ct)
    {
        var path = files.ReadyModelPath!;
        if (_session is not null && _openPath == path) return _session;
        // A different file is ready (another size was chosen), so the old one is let go first.
        _session?.Dispose();
        _session = null;
        _held.Clear();
        status?.Report($"Loading {files.Spec.Name}…");
        _session = await runtime.OpenAsync(path, files.Options, ct);
        _openPath = path;
        return _session;
    }

    /// <summary>
    /// The prompt as parts, with the oldest turns left out until it and a full reply fit the
    /// context. The last turn always stays; when even that does not fit, nothing can be answered.
    /// </summary>
    private static List<Part> Fit(ILanguageModelSession session, AssistantPrompt prompt, IReadOnlyList<AssistantTurn> turns, int maxTokens)
    {
        // The instructions are a part of their own: they never change, so their prefill is kept on disk.
        var fixedParts = new List<Part> { new("<|im_start|>system\n", prompt.Instructions, ""), new("", "\n\n" + prompt.Context, "<|im_end|>\n") };
        var turnParts = turns.Select(t => new Part($"<|im_start|>{(t.Role == ChatRole.User ? "user" : "assistant")}\n", t.Content, "<|im_end|>\n")).ToList();
        var reply = new Part("<|im_start|>assistant\n", "", "");
        int Count(Part p) => session.CountTokens(p.Head, true) + session.CountTokens(p.Text, false) + session.CountTokens(p.Tail, true);
        var room = session.ContextTokens - maxTokens - fixedParts.Sum(Count) - Count(reply);
        var counts = turnParts.Select(Count).ToList();
        var skip = 0;
        while (counts.Skip(skip).Sum() > room)
        {
            if (skip >= counts.Count - 1)
                throw new AssistantContextFullException($"The question and the instructions do not fit the model's context ({session.ContextTokens} tokens).");
            skip++;
        }
        return [.. fixedParts, .. turnParts.Skip(skip), reply];
    }

    /// <summary>
    /// Brings the session to hold exactly <paramref name="parts"/>: what it holds already is kept up
    /// to the first difference, and only the rest is read. This also drops the last reply, which
    /// comes back as a turn of text.
    /// </summary>
    private async Task SyncAsync(ILanguageModelSession session, List<Part> parts, CancellationToken ct)
    {
        var state = Path.Combine(files.StateDirectory,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_openPath + "\n" + parts[0].Text)))[..16] + ".state");
        if (_held.Count == 0 && await session.LoadAsync(state, ct))
            _held.Add((parts[0], session.Position));

        var same = 0;
        while (same < _held.Count && same < parts.Count && _held[same].Part == parts[same]) same++;
        _held.RemoveRange(same, _held.Count - same);
        session.Rewind(same == 0 ? 0 : _held[same - 1].End);

        for (var i = same; i < parts.Count; i++)
        {
            await session.AppendAsync(parts[i].Head, true, ct);
            await session.AppendAsync(parts[i].Text, false, ct);
            await session.AppendAsync(parts[i].Tail, true, ct);
            _held.Add((parts[i], session.Position));
            if (i == 0) await session.SaveAsync(state, ct);
        }
    }

    public void Dispose()
    {
        _session?.Dispose();
        _gate.Dispose();
    }
}
