using TeldaRex.Application.Ingestion;

namespace TeldaRex.Application.Ingestion;

/// <summary>
/// AI multi-account split: pulls one <see cref="ExtractedStatement"/> per
/// account out of a multi-section statement the deterministic splitter couldn't divide by
/// header phrase (e.g. a combined HDFC statement whose sections aren't delimited the way the
/// heuristic expects). Kept off the single-account <see cref="IAiExtractor"/> deliberately —
/// a separate capability the local Gemma/Ollama prompt can grow into later (a new endpoint or
/// a new extractor class) without changing the single-account contract.
/// </summary>
public interface IMultiAccountAiExtractor
{
    /// <summary>True when AI extraction is reachable right now (network + a key/endpoint if needed).</summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Extracts one statement per distinct account the document computes to, in document
    /// order. An empty list means "not confident — caller keeps the deterministic per-account
    /// split unchanged" (never a silent rewrite, same posture as the single-account verify
    /// ladder).
    /// </summary>
    Task<IReadOnlyList<ExtractedStatement>> ExtractAccountsAsync(string rawText, DetectionResult detection, CancellationToken ct = default);
}
