namespace TeldaRex.Application.TaxReturns;

/// <summary>
/// The confirmation PDF checked against the record the user is filing.
/// </summary>
public sealed record TaxPdfValidation(
    bool ReturnFound,
    int AssessmentYearStart,
    bool AllMatched,
    int Matched,
    int Total,
    IReadOnlyList<TaxPdfCheckLine> Lines,
    string? Message)
{
    /// <summary>
    /// This uses the same format as the summary. An unparsed start of 0 yields "AY 0-01".
    /// </summary>
    public string AssessmentYearLabel =>
        $"AY {AssessmentYearStart}-{(AssessmentYearStart + 1) % 100:00}";
}
