using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Parsers;

/// <summary>
/// Base adapter: one bank/statement-kind combination backed by the generic, configuration-driven
/// line parser. Bank-specific parsers are this type with a different <see cref="ParserProfile"/>.
/// </summary>
public abstract class DelegatingParser : IStatementParser
{
    private readonly LineStatementParser _inner;

    protected DelegatingParser(ParserProfile profile)
    {
        // Each adapter owns a single inner parser built once from its fixed profile.
        _inner = new LineStatementParser(profile);
    }

    public ParserProfile Profile => _inner.Profile;

    /// <summary>
    /// Both detection and parsing go straight to the inner parser, so behaviour varies only through
    /// the profile.
    /// </summary>
    public bool CanParse(DetectionResult detection, PdfTextModel text) => _inner.CanParse(detection, text);

    public ExtractedStatement Parse(DetectionResult detection, PdfTextModel text) => _inner.Parse(detection, text);
}
