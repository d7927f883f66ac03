namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// Invoice text → a draft schedule — the schedule import's
/// own rung, kept off the statement pipeline's Format layer deliberately.
/// The Cloud implementation (already-accepted
/// documents) is the MVP; a local Ollama rung waits for <c>AiExtractionMode</c>
/// to grow an OCR capability — until then the import screen is "Scan file + AI" with SMS and
/// free-text legs. <see cref="MapAsync"/> throws
/// <c>Import.Extraction.NoModel</c> when nothing's available.
/// </summary>
public interface IPaymentPlanAi
{
    /// <summary>True when the configured/available rung can run right now.</summary>
    bool IsEnabled { get; }

    /// <summary>Human label for the schedule-import screen ("Cloud AI"). Empty when not enabled.</summary>
    string SourceLabel { get; }

    /// <summary>
    /// Throws Import.Extraction.NoModel when no rung is available, so check IsEnabled first rather
    /// than catching. A null agreementValue leaves the draft without that anchor.
    /// </summary>
    Task<PaymentPlanDraft> MapAsync(string text, decimal? agreementValue, CancellationToken ct = default);
}
