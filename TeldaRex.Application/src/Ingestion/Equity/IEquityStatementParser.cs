namespace TeldaRex.Application.Ingestion.Equity;

/// <summary>
/// Per-broker portfolio statement parser. Hand-written, one per broker:
/// text layers vary too much across formats/generation dates to fit a single
/// generic parser reliably.
/// </summary>
public interface IEquityStatementParser
{
    /// <summary>Short human-readable broker/format name for the import UI.</summary>
    string BrokerName { get; }

    /// <summary>Cheap fail-fast: does this parser recognise the given broker's statement layout?</summary>
    bool CanParse(PdfTextModel text);

    /// <summary>Extracts holdings + trades. Row-level anomalies go in the record's Issues list, not exceptions.</summary>
    ExtractedPortfolioStatement Parse(PdfTextModel text);
}
