using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Infrastructure.Ingestion.Pdf;

/// <summary>
/// PdfPig-backed extractor. Words are grouped into display lines inside each page by
/// their vertical position (top to bottom), preserving the x position of every word so
/// column parsers can work off the same text.
/// </summary>
public sealed class PdfPigTextExtractor : IPdfTextExtractor
{
    // Words whose baselines are within this many points are considered to be on one line.
    private const double LineTolerancePoints = 3.0;

    public PdfTextModel Extract(byte[] pdf, string? password = null)
    {
        // An empty password list is passed when no password is given, so only unprotected PDFs
        // open; lenient parsing lets slightly malformed statements load.
        var parse = new ParsingOptions { Passwords = password is null ? [] : [password], UseLenientParsing = true };
        using var document = PdfDocument.Open(pdf, parse);

        var lines = new List<PdfTextLine>();
        foreach (var page in document.GetPages())
        {
            lines.AddRange(ReconstructLines(page));
        }

        return new PdfTextModel(lines);
    }

    private static IEnumerable<PdfTextLine> ReconstructLines(Page page)
    {
        // Whitespace-only words are dropped so that they cannot create lines or shift baselines.
        var words = page.GetWords()
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .ToList();
        if (words.Count == 0)
        {
            yield break;
        }

        // PdfPig's bounding boxes are bottom-up: a larger Bottom is higher on the page.
        var ordered = words.OrderByDescending(w => w.BoundingBox.Bottom).ToList();

        var current = new List<Word> { ordered[0] };
        // The baseline stays fixed at the first word of the line, so a slowly drifting run of
        // words starts a new line once it is more than 3 points from that first word.
        var baseline = ordered[0].BoundingBox.Bottom;
        foreach (var word in ordered.Skip(1))
        {
            // With a tolerance of 3, words at bottoms 700.0 and 697.5 join one line, while a word
            // at 696.5 opens the next.
            if (Math.Abs(word.BoundingBox.Bottom - baseline) <= LineTolerancePoints)
            {
                current.Add(word);
                continue;
            }

            yield return BuildLine(page.Number, current);
            current = [word];
            baseline = word.BoundingBox.Bottom;
        }

        if (current.Count > 0)
        {
            yield return BuildLine(page.Number, current);
        }
    }

    private static PdfTextLine BuildLine(int pageNumber, List<Word> words)
    {
        var ordered = words.OrderBy(w => w.BoundingBox.Left).ToList();
        var pdfWords = ordered
            .Select(w => new PdfWord(w.Text, w.BoundingBox.Left, w.BoundingBox.Right))
            .ToList();

        // The line's Y value is taken from the first word in vertical order, not from the leftmost
        // word.
        return new PdfTextLine(pageNumber, words[0].BoundingBox.Bottom, string.Join(' ', ordered.Select(w => w.Text)), pdfWords);
    }
}
