using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion;

/// <summary>AI transaction extraction from statement text.</summary>
public interface IAiExtractor
{
    /// <summary>
    /// True only when the configured mode can plausibly be reached right now
    /// (the network is up and a cloud key is present). A false result makes the
    /// service stage for review without calling out.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>Extracts transactions from the statement text under the current setting mode.</summary>
    Task<ExtractedStatement> ExtractAsync(string rawText, DetectionResult detection, CancellationToken ct = default);
}
