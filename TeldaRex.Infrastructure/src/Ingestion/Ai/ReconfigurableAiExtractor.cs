using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Builds a statement/card extractor for the current <see cref="AiOptions"/>. It speaks the same
/// transaction JSON the rules produce, so it drops in behind every existing save/cache path.
///
/// <b>Local embedded mode is NOT an HTTP chat backend</b> — it delegates to an
/// <see cref="ILocalEmbeddedExtractorFactory"/> (the trained small model in-process). Exactly like
/// <see cref="ReconfigurableInsuranceAi"/>.
/// </summary>
public sealed class ReconfigurableAiExtractor : IAiExtractor, IMultiAccountAiExtractor
{
    private IAiExtractor _inner;
    private readonly ILocalEmbeddedExtractorFactory? _embedded;

    public ReconfigurableAiExtractor(AiOptions initial, ILocalEmbeddedExtractorFactory? embedded = null)
    {
        _embedded = embedded;
        _inner = Build(initial);
    }

    public AiExtractionMode Mode { get; private set; }

    public bool IsEnabled => _inner.IsEnabled;

    public Task<ExtractedStatement> ExtractAsync(string rawText, DetectionResult detection, CancellationToken ct = default)
        => _inner.ExtractAsync(rawText, detection, ct);

    /// <summary>
    /// This is explicit so the multi-account flag reflects the current backend. A backend that only
    /// does single-account extraction reports false here, even when IsEnabled is true.
    /// </summary>
    bool IMultiAccountAiExtractor.IsEnabled => _inner is IMultiAccountAiExtractor m && m.IsEnabled;

    public Task<IReadOnlyList<ExtractedStatement>> ExtractAccountsAsync(
        string rawText, DetectionResult detection, CancellationToken ct = default)
    {
        // This throws rather than degrading to single-account extraction, so callers must check
        // IMultiAccountAiExtractor.IsEnabled first.
        if (_inner is not IMultiAccountAiExtractor m || !m.IsEnabled)
            throw new InvalidOperationException("Multi-account AI split isn't available in the current AI mode.");
        return m.ExtractAccountsAsync(rawText, detection, ct);
    }

    public void Reconfigure(AiOptions options) => _inner = Build(options);

    private IAiExtractor Build(AiOptions options)
    {
        // Mode records the requested mode even when the embedded factory is absent and the
        // fallback below is a disabled extractor.
        Mode = options.Mode;
        return options.Mode switch
        {
            // Both are OpenAI-compatible chat backends behind the SAME JSON prompt — no silent fallback to rules.
            AiExtractionMode.LocalServer => new OpenAiCompatibleExtractor(ChatClientFactory.Create(options), "AI · Local server"),
            AiExtractionMode.Cloud => new OpenAiCompatibleExtractor(ChatClientFactory.Create(options), "AI · Cloud"),

            // Small trained model, fully in-process and isolated (the seam supplies it).
            AiExtractionMode.LocalEmbedded => _embedded?.Create(options) ?? new OpenAiCompatibleExtractor(null, "AI"),

            _ => new OpenAiCompatibleExtractor(null, "AI"), // Off → disabled no-op.
        };
    }
}
