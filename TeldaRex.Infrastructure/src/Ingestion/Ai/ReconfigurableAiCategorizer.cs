using TeldaRex.Application.Categorization;
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// The single <see cref="IAiCategorizer"/> the app sees. Like <see cref="ReconfigurableAiExtractor"/>,
/// it builds the right backend from <see cref="AiOptions"/> up front and <see cref="Reconfigure"/>
/// re-points it live when the user flips External AI or LocalEmbedded. In LocalEmbedded mode it uses
/// the in-process <see cref="EmbeddingCategorizer"/> (needs an <see cref="ITextEmbedder"/>); in the
/// chat modes it uses <see cref="OpenAiCompatibleCategorizer"/>; off → disabled no-op.
/// </summary>
public sealed class ReconfigurableAiCategorizer : IAiCategorizer
{
    private IAiCategorizer _inner;
    private readonly ITextEmbedder? _embedder;

    public ReconfigurableAiCategorizer(AiOptions initial, ITextEmbedder? embedder = null)
    {
        _embedder = embedder;
        _inner = Build(initial);
    }

    public bool IsEnabled => _inner.IsEnabled;

    public Task<IReadOnlyDictionary<string, string>> CategorizeAsync(
        IReadOnlyList<string> merchantKeys, IReadOnlyList<string> categoryNames,
        IReadOnlyList<CategorizedMerchant> examples, CancellationToken ct = default)
        => _inner.CategorizeAsync(merchantKeys, categoryNames, examples, ct);

    public void Reconfigure(AiOptions options) => _inner = Build(options);

    private IAiCategorizer Build(AiOptions options)
    {
        // The embedding categorizer is used only when an embedder was injected. Otherwise
        // LocalEmbedded goes down the chat path below.
        if (options.Mode == AiExtractionMode.LocalEmbedded && _embedder is not null)
            return new EmbeddingCategorizer(_embedder);

        // External AI / Local server → the chat path (factory builds the right endpoint, or null
        // when off → the AI categorizer reports disabled). Local embedded without an embedder
        // also falls here.
        return new OpenAiCompatibleCategorizer(ChatClientFactory.Create(options));
    }
}
