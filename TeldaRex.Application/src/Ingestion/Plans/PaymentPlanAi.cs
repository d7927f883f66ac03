/*
 * Turns a model's JSON answer about a builder's payment schedule into a PaymentPlanDraft, using
 * the Description attributes on the two DTO classes to say what each field should hold. FromJson
 * takes the first JSON object in the text and deserializes it. When no object is found or the JSON
 * is invalid, it returns an empty manual draft. FromDto builds ordered rows, validates them
 * against the agreement value, and derives the overall confidence and warnings.
 */
using System.ComponentModel;
using System.Text.Json;
using TeldaRex.Application.Common;
using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Ingestion.Plans;

public sealed class AiPaymentPlanDto
{
    [Description("GST rate in percent applied to taxable stages, e.g. 5")]
    public decimal? GstPercent { get; set; }

    [Description("The agreement value the percentages apply to, plain INR number, null when not stated")]
    public decimal? AgreementValue { get; set; }

    [Description("Milestones in the builder's order")]
    public List<AiMilestoneDto> Milestones { get; set; } = [];
}

public sealed class AiMilestoneDto
{
    [Description("Stage number starting at 1")]
    public int Order { get; set; }
    [Description("Share of the agreement value in percent, null when the stage is a fixed amount")]
    public decimal? Percent { get; set; }
    [Description("Fixed amount in INR without commas, null when the stage is a percentage")]
    public decimal? Amount { get; set; }
    [Description("Expected date as yyyy-MM-dd, null when not stated")]
    public string? ExpectedDate { get; set; }
    [Description("The stage as written, e.g. 'On completion of 5th floor slab'")]
    public string Name { get; set; } = "";
    [Description("Whether GST applies to this stage; true unless the document says otherwise")]
    public bool GstApplicable { get; set; } = true;
    [Description("How sure you are of this row, 0 to 1")]
    public double Confidence { get; set; } = 0.5;
}

/// <summary>
/// Maps the model's answer to the payment-plan shape. Each row keeps the
/// money the document defined it by, a percentage or a fixed amount, and the
/// checks run over the rows as mapped.
/// </summary>
public static class PlanDraftMapper
{
    /// <summary>
    /// Case-insensitive binding lets keys such as "gstPercent" or "GstPercent" from the model fill
    /// the same property.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static PaymentPlanDraft FromJson(string json, string source)
    {
        AiPaymentPlanDto? dto = null;
        try
        {
            // Only the object FirstObject returns is deserialized; when it returns null the dto
            // stays null and falls through to the manual answer.
            var first = ModelJson.FirstObject(json);
            if (first is not null) dto = JsonSerializer.Deserialize<AiPaymentPlanDto>(first, Json);
        }
        catch (JsonException) { /* the check below makes the answer we report */ }

        // A null dto, from no object or invalid JSON, gives an empty manual draft that still
        // carries the caller's source rather than "Manual".
        return dto is null
            ? PaymentPlanDraft.Manual(
                    "The AI did not answer in the expected shape. Type the stages in.")
                with { Source = source }
            : FromDto(dto, source);
    }

    public static PaymentPlanDraft FromDto(AiPaymentPlanDto dto, string source)
    {
        // Unnamed milestones are dropped before indexing, so i counts kept rows only: orders 0, 0
        // become 1, 2. Confidence is clamped, so 1.4 becomes 1.
        var rows = dto.Milestones
            .Where(m => !string.IsNullOrWhiteSpace(m.Name))
            .Select((m, i) => new PlanRowDraft(
                m.Order > 0 ? m.Order : i + 1,
                m.Name.Trim(),
                m.Percent,
                m.Amount,
                m.GstApplicable,
                ParseDate(m.ExpectedDate),
                Math.Clamp(m.Confidence, 0, 1),
                null,
                null))
            .OrderBy(r => r.Order)
            .ToList();

        // Validation sees the converted rows together with the agreement value exactly as the
        // model reported it, which may be null.
        var mapped = rows
            .Select(r => r.ToRow())
            .ToList();
        var issues = PaymentPlanValidator.Validate(mapped, dto.AgreementValue);

        // Overall confidence is the weakest row: rows at 0.9 and 0.6 give 0.6, below 0.7, so the
        // review warning is added. No rows gives null.
        var confidence = rows.Count == 0 ? (double?)null : rows.Min(r => r.Confidence);
        var warnings = new List<string>();
        // The else-if keeps the two warnings exclusive: an empty plan reports only that no stages
        // were found.
        if (rows.Count == 0)
            warnings.Add("The AI found no stages in the text. Type them in.");
        else if (confidence is < 0.7)
            warnings.Add("The AI was not sure of every row; check each against the document.");

        return new PaymentPlanDraft(
            rows,
            GstPercent: dto.GstPercent,
            AgreementValue: dto.AgreementValue,
            Source: source,
            OverallConfidence: confidence,
            Warnings: warnings,
            Issues: issues);
    }

    /// <summary>Reads a stage date in the formats plans use; null when none fits.</summary>
    public static DateOnly? ParseDate(string? text)
    {
        // Formats are tried with the invariant culture; the month-only ones yield day 1 of that
        // month, and anything unmatched returns null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        string[] formats = ["yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "dd-MM-yyyy",
                            "d-M-yyyy", "d MMM yyyy", "d MMMM yyyy", "MMM yyyy", "MMMM yyyy", "MM/yyyy"];
        return DateOnly.TryParseExact(text.Trim(), formats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    }
}
