using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Insurance;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Builds an insurance AI for the current mode. Local server and Cloud AI are OpenAI-compatible chat
/// backends behind the SAME prompt/schema; Local embedded comes from
/// <see cref="ILocalEmbeddedInsuranceAiFactory"/>; anything else keeps insurance manual.
///
/// CONTEXT BUDGET: cloud models take big PDFs whole; local backends are usually much smaller, so
/// the local budget follows the configured context window.
/// </summary>
public sealed class ReconfigurableInsuranceAi : IInsuranceAi
{
    /// <summary>(<c>CloudBudgetChars</c>: cloud models take a whole policy PDF.)</summary>
    public const int CloudBudgetChars = 120_000;
    /// <summary>
    /// This is used when no positive context size is configured: roughly 6,000 tokens at 4 chars
    /// per token.
    /// </summary>
    public const int DefaultLocalBudgetChars = 24_000;
    /// <summary>(<c>CharsPerToken</c>: ~4, the same estimate used elsewhere.)</summary>
    public const int CharsPerToken = 4;

    private IInsuranceAi _inner;
    private readonly ILocalEmbeddedInsuranceAiFactory? _embedded;

    public ReconfigurableInsuranceAi(AiOptions initial, ILocalEmbeddedInsuranceAiFactory? embedded = null)
    {
        _embedded = embedded;
        _inner = Build(initial);
    }

    public AiExtractionMode Mode { get; private set; }

    public bool IsEnabled => _inner.IsEnabled;
    public string SourceLabel => _inner.SourceLabel;
    public int ContextBudgetChars => _inner.ContextBudgetChars;

    public Task<InsurancePolicyDraft> ExtractAsync(
        IReadOnlyList<DocumentPageText> pages, CancellationToken ct = default)
        => _inner.ExtractAsync(pages, ct);

    public IAsyncEnumerable<string> StreamAnswerAsync(
        string question, IReadOnlyList<ChatTurn> history,
        IReadOnlyList<DocumentPageText> context, CancellationToken ct = default)
        => _inner.StreamAnswerAsync(question, history, context, ct);

    /// <summary>
    /// Reconfigure swaps the whole backend by replacing one reference. A call already in flight
    /// keeps running on the old instance.
    /// </summary>
    public void Reconfigure(AiOptions options) => _inner = Build(options);

    /// <summary>
    /// Local server and Cloud differ only in label and budget; both use the same prompt and schema.
    /// </summary>
    private IInsuranceAi Build(AiOptions options)
    {
        Mode = options.Mode;
        return options.Mode switch
        {
            AiExtractionMode.LocalServer => new OpenAiCompatibleInsuranceAi(
                ChatClientFactory.Create(options), "AI · Local server", LocalBudget(options)),

            AiExtractionMode.Cloud => new OpenAiCompatibleInsuranceAi(
                ChatClientFactory.Create(options), "AI · Cloud", CloudBudgetChars),

            // The small trained model, fully in-process and isolated (the seam supplies it).
            AiExtractionMode.LocalEmbedded => _embedded?.Create(options) ?? new DisabledInsuranceAi(),

            _ => new DisabledInsuranceAi(), // Off → insurance stays manual.
        };
    }

    /// <summary>
    /// The local budget follows the chosen model's context window rather than a fixed 24 K.
    /// About 1/4 of the window stays free for the model's answer and the chat/streaming path.
    /// </summary>
    public static int LocalBudget(AiOptions options)
        => options.ContextTokens is { } n and > 0
            ? Math.Max(2_000, n * CharsPerToken * 3 / 4)
            : DefaultLocalBudgetChars;
}
