using TeldaRex.Domain.Properties;

namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// A payment plan as a builder wrote it, mapped but not yet trusted: the
/// rows exactly as the text laid them out, the money each was defined by,
/// and the checks run over the whole.
///
/// <see cref="GstPercent"/> and <see cref="AgreementValue"/> sit on the
/// draft rather than on each row: the agreement value is stated once for
/// the whole plan and the GST rate is one rate, while each row only says
/// whether it is taxable.
/// </summary>
public sealed record PaymentPlanDraft(
    IReadOnlyList<PlanRowDraft> Rows,
    decimal? GstPercent,
    decimal? AgreementValue,
    string Source,
    double? OverallConfidence,
    List<string> Warnings,
    IReadOnlyList<PlanIssue> Issues)
{
    /// <summary>No rows at all: manual entry, AI off, or nothing recognised.</summary>
    public bool IsEmpty => Rows.Count == 0;

    /// <summary>
    /// Lines in the agreement that are not stages of the schedule. Empty
    /// unless set.
    /// </summary>
    public IReadOnlyList<PlanCostLineDraft> CostLines { get; init; } = [];

    /// <summary>
    /// The shape the wizard starts users on: no rows, asking to be told what
    /// the document says.
    /// </summary>
    public static PaymentPlanDraft Manual(string reason) => new(
        [], null, null,
        Source: "Manual",
        OverallConfidence: null,
        Warnings: [reason],
        Issues: []);
}
