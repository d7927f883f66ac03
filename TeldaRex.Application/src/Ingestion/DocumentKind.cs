namespace TeldaRex.Application.Ingestion;

/// <summary>
/// What kind of document arrived at the funnel. The MVP
/// pipeline only fully understands PDF; CSV and Excel entry points exist but
/// throw <see cref="NotSupportedException"/> until the structured importer lands.
/// </summary>
public enum DocumentKind
{
    /// <summary>Detection hasn't classified it (no filename hint and magic bytes were ambiguous).</summary>
    Unknown,

    /// <summary>An actual PDF file — magic bytes <c>%PDF-</c>. Reachable via the onboarding funnel.</summary>
    Pdf,

    /// <summary>A CSV/TSV bank export. Reachable via the onboarding funnel.</summary>
    Csv,

    /// <summary>An Excel workbook — <c>.xlsx</c> (a zip) / <c>.xls</c> (OLE). Reachable via the onboarding funnel.</summary>
    Excel,
}
