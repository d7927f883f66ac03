using TeldaRex.Application.Assistant;
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// An <see cref="IAssistantModel"/> whose backend can be swapped without rebuilding anything that
/// holds it. Everything holds this one instance and the model underneath it is replaced on the spot.
/// </summary>
public sealed class ReconfigurableAssistantModel : IAssistantModel
{
    private readonly IAssistantModel? _onDevice;
    private IAssistantModel _inner;

    /// <param name="initial">The configuration it starts out with.</param>
    /// <param name="onDevice">
    /// The model the device can run itself, if any. When it is absent, choosing
    /// <see cref="AiExtractionMode.LocalEmbedded"/> says so rather than silently changing
    /// what the user asked for.
    /// </param>
    public ReconfigurableAssistantModel(AiOptions initial, IAssistantModel? onDevice = null)
    {
        _onDevice = onDevice;
        _inner = Build(initial);
    }

    public AiExtractionMode Mode { get; private set; }

    public bool IsAvailable => _inner.IsAvailable;

    public string? UnavailableReason => _inner.UnavailableReason;

    public string SourceLabel => _inner.SourceLabel;

    public bool IsSlow => _inner.IsSlow;

    public IAsyncEnumerable<string> StreamAsync(
        AssistantPrompt prompt,
        IReadOnlyList<AssistantTurn> turns,
        int maxTokens,
        IProgress<string>? status = null,
        CancellationToken ct = default)
        => _inner.StreamAsync(prompt, turns, maxTokens, status, ct);

    /// <summary>
    /// Swaps the backend. A missing address or model answers not-configured.
    /// </summary>
    public void Reconfigure(AiOptions options) => _inner = Build(options);

    private IAssistantModel Build(AiOptions options)
    {
        // Mode is set here, before the new model is built, so it follows the last requested
        // configuration even when that configuration yields an unavailable model.
        Mode = options.Mode;
        return options.Mode switch
        {
            AiExtractionMode.LocalServer => new ChatClientAssistantModel(
                ChatClientFactory.Create(options), "AI · Local server"),
            AiExtractionMode.Cloud => new ChatClientAssistantModel(
                ChatClientFactory.Create(options), "AI · Cloud"),
            AiExtractionMode.LocalEmbedded => _onDevice
                ?? new UnavailableAssistantModel(
                    "This device cannot run the assistant itself. Choose a local server or Cloud under Settings → AI."),
            _ => new UnavailableAssistantModel(
                "AI is off. Turn it on under Settings → AI to use the assistant."),
        };
    }
}
