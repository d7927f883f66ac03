using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;
using TeldaRex.Application.Assistant;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// A chat model over whatever <see cref="IChatClient"/> is configured: an AI server or a
/// cloud provider. It speaks the one protocol all of them speak, so the provider is
/// configuration rather than a code path.
/// </summary>
public sealed class ChatClientAssistantModel : IAssistantModel
{
    private readonly IChatClient? _client;
    private readonly string _sourceLabel;

    public ChatClientAssistantModel(IChatClient? client, string sourceLabel)
    {
        _client = client;
        _sourceLabel = sourceLabel;
    }

    public bool IsAvailable => _client is not null;

    public string? UnavailableReason =>
        _client is not null ? null : "Set the AI server's address and model under Settings → AI.";

    public string SourceLabel => _sourceLabel;

    public bool IsSlow => false;

    public async IAsyncEnumerable<string> StreamAsync(
        AssistantPrompt prompt,
        IReadOnlyList<AssistantTurn> turns,
        int maxTokens,
        IProgress<string>? status = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Throwing inside the iterator means the failure surfaces on the first MoveNextAsync, not
        // when StreamAsync is called; callers are expected to check IsAvailable first.
        if (_client is null)
            throw new InvalidOperationException(UnavailableReason);

        // The prompt goes in as the system message.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, prompt.Instructions + "\n\n" + prompt.Context),
        };
        // Any role other than User maps to Assistant, so turns keep their order and no turn is
        // dropped.
        messages.AddRange(turns.Select(t => new ChatMessage(
            t.Role == Domain.Enums.ChatRole.User ? ChatRole.User : ChatRole.Assistant,
            t.Content)));

        var options = new ChatOptions
        {
            MaxOutputTokens = maxTokens,
            // Recommendations, not creative writing.
            Temperature = 0.2f,
        };

        await foreach (var update in _client.GetStreamingResponseAsync(messages, options, ct))
        {
            // Streaming updates can carry no text (role-only or finishing chunks); yielding them
            // would hand callers empty fragments.
            if (string.IsNullOrEmpty(update.Text)) continue;
            yield return update.Text;
        }
    }
}
