namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// One seam for schedule import — screenshot, PDF, SMS and WhatsApp all land
/// here, in the self-contained-service shape: the
/// caller hands bytes, this service does read → draft.
/// </summary>
public interface IPaymentPlanImportService
{
    /// <summary>True when an image can be read on the device right now — screenshot entry stays hidden otherwise (Web.Pdf precedent).</summary>
    bool CanReadImages { get; }

    /// <summary>The label for the button that actually extracts a <i>non-digital screenshot</i> — "Scan with device" on Android, "Cloud AI" elsewhere. Empty when <see cref="CanReadImages"/> is false.</summary>
    string AiLabel { get; }

    /// <summary>
    /// A PDF is read from its text layer, anything recognised as an image
    /// through OCR (by magic bytes or the file name). No property is created.
    /// </summary>
    Task<PaymentPlanDraft> ReadAsync(Guid householdId, Guid? propertyId, IngestFile file, decimal? agreementValue, CancellationToken ct = default);
}
