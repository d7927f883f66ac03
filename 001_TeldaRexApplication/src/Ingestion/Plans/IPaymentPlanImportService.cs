namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// One seam for schedule import — screenshot, PDF, SMS and WhatsApp all land
/// here (phase 13.2, P-1), in the phase-11 self-contained-service shape: the
/// caller hands bytes, this service does read → draft and the WEB <c>wwplans</c>
/// route (ADR-053) reuses it verbatim.
/// </summary>
public interface IPaymentPlanImportService
{
    /// <summary>True when an image can be read on the device right now — screenshot entry stays hidden otherwise (Web.Pdf precedent).</summary>
    bool CanReadImages { get; }

    /// <summary>The label for the button that actually extracts a <i>non-digital screenshot</i> (phase 15.4, B9) — "Scan with device" on Android, "Cloud AI" elsewhere. Empty when <see cref="CanReadImages"/> is false.</summary>
    string AiLabel { get; }

    /// <summary>
    /// <see cref="IngestFile.ContentType"/> "text/plain" reads as text, anything
    /// else as an image. (The spec wrote a <c>TextBytes</c> field; the shipped
    /// <see cref="IngestFile"/> already carries text and the MIME type, so the
    /// convention it is.) No property is created — pass null to resolve
    /// <see cref="DraftPayment.SuggestedPropertyId"/> over the whole household.
    /// </summary>
    Task<PaymentPlanDraft> ReadAsync(Guid householdId, Guid? propertyId, IngestFile file, decimal? agreementValue, CancellationToken ct = default);
}
