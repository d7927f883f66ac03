using System.Text.RegularExpressions;
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Tests.Infrastructure.Parsers;

/// <summary>
/// Builds the text layer of a statement from fixed-width text, the way the PDF extractor hands it
/// over: a word spans its character columns × 5 pt, and y falls down the page (PDF y grows upward).
/// </summary>
internal static class PdfText
{
    public static PdfTextLine Line(double y, string text, int page = 1)
    {
        var words = Regex.Matches(text, @"\S+").Select(m => new PdfWord(m.Value, m.Index * 5.0, (m.Index + m.Length) * 5.0)).ToList();
        return new PdfTextLine(page, y, string.Join(' ', words.Select(w => w.Text)), words);
    }

    /// <summary>One page, a line every 12 pt from the top; blank lines are dropped.</summary>
    public static PdfTextModel Page(string block) =>
        new(block.Split('\n').Select((text, i) => Line(800 - 12 * i, text.TrimEnd('\r'))).Where(l => l.Text.Length > 0).ToList());

    /// <summary>Lines at the given heights, for layouts where the spacing matters.</summary>
    public static PdfTextModel At(params (double Y, string Text)[] lines) => new(lines.Select(l => Line(l.Y, l.Text)).ToList());
}
