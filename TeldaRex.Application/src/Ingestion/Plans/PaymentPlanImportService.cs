using TeldaRex.Application.Documents;
using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// Resolves whatever was handed in - a PDF or a photo of the plan - into a
/// <see cref="PaymentPlanDraft"/>. Stage 15 of the pipeline-process-guide.
///
/// Order of cheapness, same as the statement parser: text PDFs go through the
/// table parser for free; a photo wakes the camera first, then the parser on
/// what it read; the local AI is the fallback for layouts the parser does not
/// recognise. It never restructures text it could not read - photos that come
/// back empty stay empty.
///
/// The file is kept as an attachment against the property (guide stage 6 -
/// "the plan PDF or photo is itself attached as proof") once it could be
/// opened, whether or not the parse produced anything: the evidence is worth
/// keeping either way.
/// </summary>
public sealed class PaymentPlanImportService : IPaymentPlanImportService
{
    private readonly IPdfTextExtractor _pdfText;
    private readonly IOcrEngine _ocr;
    private readonly IPaymentPlanAi _ai;
    private readonly IAttachmentService _attachments;

    public const int MinTextChars = 120;
    public const double PhotoConfidence = 0.8;

    public PaymentPlanImportService(
        IPdfTextExtractor pdfText,
        IOcrEngine ocr,
        IPaymentPlanAi ai,
        IAttachmentService attachments)
    {
        _pdfText = pdfText;
        _ocr = ocr;
        _ai = ai;
        _attachments = attachments;
    }

    /// <summary>Whether this device can read text off a photo.</summary>
    public bool CanReadImages => _ocr.IsSupported;

    /// <summary>The model's own name when an AI is switched on, otherwise null.</summary>
    public string? AiLabel => _ai.IsEnabled ? _ai.SourceLabel : null;

    public async Task<PaymentPlanDraft> ReadAsync(
        Guid householdId,
        Guid? propertyId,
        IngestFile file,
        decimal? agreementValue,
        CancellationToken ct = default)
    {
        if (file.Content.Length == 0)
            return PaymentPlanDraft.Manual("The file is empty.");

        PaymentPlanDraft result;
        if (IsPdf(file))
        {
            PdfTextModel pdf;
            // Any extraction failure, including a password-protected file, becomes a manual draft
            // unless cancellation was requested. In that case the exception propagates to the
            // caller instead.
            try { pdf = _pdfText.Extract(file.Content); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return PaymentPlanDraft.Manual($"The PDF could not be opened ({ex.Message}). If it has a password, remove it first.");
            }

            result = await ReadPdfAsync(pdf, agreementValue, ct);
        }
        else if (IsImage(file))
        {
            if (!_ocr.IsSupported)
            {
                // Guide edge case: no OCR engine on the device - the
                // camera still attaches the plan, and the schedule is typed.
                result = PaymentPlanDraft.Manual(
                    "This device cannot read text off a photo. Type the stages in, or open the plan on a device that can.");
            }
            else
            {
                OcrResult ocr;
                try
                {
                    ocr = await _ocr.RecognizeAsync(file.Content, ContentTypeOf(file), ct);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    return PaymentPlanDraft.Manual($"The photo could not be read ({ex.Message}). Try a straighter, better-lit shot, or type the stages in.");
                }

                result = await ReadPhotoAsync(ocr, agreementValue, ct);
            }
        }
        else
        {
            return PaymentPlanDraft.Manual("Only PDFs and photos (JPG, PNG) can be read.");
        }

        // This runs on the single exit path shared by PDFs and photos. The early returns for
        // empty, unopenable or unsupported files skip both validation and the attachment.
        if (!result.IsEmpty)
        {
            var rows = result.Rows.Select(r => r.ToRow()).ToList();
            // An agreement value passed in by the caller wins over one found in the document, and
            // the document's own value is used only when the caller gave none. Empty drafts skip
            // validation, so manual results carry no issues.
            var issues = PaymentPlanValidator.Validate(rows, agreementValue ?? result.AgreementValue);
            result = result with { Issues = issues };
        }

        // The evidence - the plan PDF or the photo itself - is attached
        // against the property (guide stage 6). Best effort: a plan whose
        // rows work is let through even when the storage write fails.
        if (propertyId is { } pid)
        {
            try
            {
                await _attachments.AttachAsync(
                    householdId, AttachmentOwner.Property, pid, AttachmentKind.Other,
                    file.FileName, file.Content, ContentTypeOf(file), ct: ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Secondary to the schedule itself.
            }
        }

        return result;
    }

    private async Task<PaymentPlanDraft> ReadPdfAsync(PdfTextModel pdf, decimal? agreementValue, CancellationToken ct)
    {
        // Scanned PDFs carry little or no text, so fewer than 120 characters across all lines is
        // treated as having no text layer. The PDF is not sent to OCR here; the user is asked for
        // a photo instead.
        if (pdf.Lines.Sum(l => l.Text.Length) < MinTextChars)
            return PaymentPlanDraft.Manual("This PDF is a scan with no text layer. Take a photo of the page instead, or type the stages in.");

        var parsed = PaymentPlanTableParser.TryParse(
            pdf.Lines.Select(l => (l.PageNumber, l.Text)).ToList(), agreementValue);

        return parsed ?? await MapAsync(pdf.FullText, agreementValue,
            "The PDF has text but no table the parser recognised", ct);
    }

    private async Task<PaymentPlanDraft> ReadPhotoAsync(OcrResult ocr, decimal? agreementValue, CancellationToken ct)
    {
        if (ocr.Lines.Count == 0)
            return PaymentPlanDraft.Manual("No text was found in the photo. Try a straighter, better-lit shot.");

        var rows = ocr.ReadingRows();
        // OCR output has no page structure, so every row is reported as page 1.
        var parsed = PaymentPlanTableParser.TryParse(
            rows.Select(t => (1, t)).ToList(), agreementValue);

        var draft = parsed ?? await MapAsync(string.Join('\n', rows), agreementValue,
            "The photo was read but its lines did not form a table", ct);

        // Recognition cannot promise the digits are right: nothing read off a
        // photo is trusted blind (guide stage 7).
        if (draft.Source != "Manual")
        {
            // Each row's confidence is capped at 0.8, so a row the parser scored 0.95 ends up at
            // 0.8, while one at 0.6 stays at 0.6. A null overall confidence stays null and is not
            // raised to the cap.
            draft = draft with
            {
                Rows = draft.Rows.Select(r => r with { Confidence = Math.Min(r.Confidence, PhotoConfidence) }).ToList(),
                OverallConfidence = draft.OverallConfidence is { } c ? Math.Min(c, PhotoConfidence) : null,
                Warnings = draft.Warnings.Prepend("Read from a photo: check every figure against the letter.").ToList(),
            };
        }
        return draft;
    }

    /// <summary>The local model sees the same text the parser did - it maps
    /// words to fields, it never reads. Manual when it too gives up.</summary>
    private async Task<PaymentPlanDraft> MapAsync(string text, decimal? agreementValue, string why, CancellationToken ct)
    {
        // The reason text passed in is reused in every message, so it should read as a clause that
        // can be followed by ", and ...".
        if (!_ai.IsEnabled)
            return PaymentPlanDraft.Manual($"{why}, and AI is off. Type the stages in, or turn on a local AI in Settings and try again.");

        try
        {
            var mapped = await _ai.MapAsync(text, agreementValue, ct);
            return mapped with
            {
                Warnings = mapped.Warnings.Prepend($"{why}; the AI mapped the text. Check each row against the document.").ToList(),
            };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return PaymentPlanDraft.Manual($"{why}, and the AI could not map it ({ex.Message}). Type the stages in.");
        }
    }

    /// <summary>
    /// The signature check wins before the extension, so content starting with "%PDF" is treated as
    /// a PDF whatever the file is called. A ".pdf" name alone is also enough, and in that case
    /// extraction may throw and fall back to manual entry.
    /// </summary>
    private static bool IsPdf(IngestFile file)
        => file.Content.Length > 4 && file.Content[0] == '%' && file.Content[1] == 'P' && file.Content[2] == 'D' && file.Content[3] == 'F'
           || file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    private static bool IsImage(IngestFile file)
    {
        var b = file.Content;
        // The magic bytes are checked before the extension, so a JPEG or PNG with a wrong or
        // missing extension is still read as a photo. HEIC, WebP and BMP are recognised by
        // extension only.
        if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8) return true;
        if (b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return true;
        var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png" or ".heic" or ".heif" or ".webp" or ".bmp";
    }

    /// <summary>
    /// An unknown extension yields null, and that null is handed on to both the OCR engine and the
    /// attachment store.
    /// </summary>
    private static string? ContentTypeOf(IngestFile file) => Path.GetExtension(file.FileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".heic" or ".heif" => "image/heic",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => null,
    };
}
