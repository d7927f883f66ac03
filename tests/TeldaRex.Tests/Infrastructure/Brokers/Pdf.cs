using TeldaRex.Application.Ingestion;

namespace TeldaRex.Tests.Infrastructure.Brokers;

/// <summary>Builds a PDF text layer: one string array per page, lines top to bottom (Y falling).</summary>
internal static class Pdf
{
    public static PdfTextModel Lines(params string[] lines) => Pages(lines);

    public static PdfTextModel Pages(params string[][] pages) => new(
        pages.SelectMany((page, p) => page.Select((text, i) => new PdfTextLine(p + 1, 800 - 12 * i, text))).ToList());
}
