/*
 * Immutable records hold PDF text as per-page lines with a vertical position, optional words with
 * horizontal bounds, and joined views of the line text.
 */
namespace TeldaRex.Application.Ingestion;

public sealed record PdfWord(string Text, double Left, double Right)
{
    public double CenterX => (Left + Right) / 2;
}

public sealed record PdfTextLine(
    int PageNumber,
    double Y,
    string Text,
    IReadOnlyList<PdfWord> Words)
{
    /// <summary>
    /// Builds a line with an empty word list, for text without word positions.
    /// </summary>
    public PdfTextLine(int pageNumber, double y, string text) : this(pageNumber, y, text, Array.Empty<PdfWord>()) { }
}

public sealed record PdfTextModel(IReadOnlyList<PdfTextLine> Lines)
{
    /// <summary>
    /// Joins the line texts in list order with '\n'; a model with no lines gives an empty string.
    /// </summary>
    public string FullText => string.Join('\n', Lines.Select(l => l.Text));
    public IEnumerable<string> TextLines => Lines.Select(l => l.Text);
}
