using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Ai;

/// <summary>
/// Builds an on-device extractor model.
/// </summary>
public interface ILocalEmbeddedExtractorFactory
{
    IAiExtractor Create(AiOptions options);

    /// <summary>
    /// When this is false, Create presumably needs DownloadModelAsync to finish first.
    /// </summary>
    bool IsModelReady { get; }

    /// <summary>What to tell the user before a download they didn't ask for.</summary>
    string ModelSizeHint { get; }

    /// <summary>
    /// Progress is reported as a double; the caller passes null to skip progress updates.
    /// </summary>
    Task DownloadModelAsync(IProgress<double>? progress, CancellationToken ct = default);
}

/// <summary>
/// Builds an on-device insurance AI.
/// </summary>
public interface ILocalEmbeddedInsuranceAiFactory
{
    Application.Insurance.IInsuranceAi Create(AiOptions options);
}

/// <summary>
/// Builds an on-device payment-plan AI.
/// </summary>
public interface ILocalEmbeddedPaymentPlanAiFactory
{
    Application.Ingestion.Plans.IPaymentPlanAi Create(AiOptions options);
}
