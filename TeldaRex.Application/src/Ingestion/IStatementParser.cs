using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion;

/// <summary>
/// Format-specific extraction from already-pulled text.
/// Each parser owns one bank × statement type pair; <see cref="CanParse"/> is a
/// cheap fail-fast so the service only runs the matching parser.
/// </summary>
public interface IStatementParser
{
    /// <summary>
    /// True when this parser handles per the detection + text. <paramref name="detection"/>
    /// is nullable because the deterministic rung no longer gates on
    /// it — a transaction header in the extracted rows is enough. A null or
    /// other-bank <c>DetectionResult.Bank</c> must return false rather than match.
    /// </summary>
    bool CanParse(DetectionResult? detection, PdfTextModel text);

    /// <summary>
    /// Parses the statement into typed rows + header totals. Row-level issues
    /// (unparseable amount, broken balance chain) are recorded in
    /// <see cref="ExtractedStatement.RowFlags"/> rather than throwing.
    /// </summary>
    ExtractedStatement Parse(DetectionResult detection, PdfTextModel text);
}
