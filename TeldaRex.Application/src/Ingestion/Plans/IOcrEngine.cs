namespace TeldaRex.Application.Ingestion.Plans;

/// <summary>
/// One recognised line of text and where it sits on the page, in the same pixel space as the
/// image that was recognised. Position survives OCR — a number on its own is random digits, a
/// number beside a milestone name is a figure someone wrote down.
/// </summary>
public sealed record OcrLine(string Text, double X, double Y, double Width, double Height);

/// <summary>The recognised lines of one image.</summary>
public sealed record OcrResult(IReadOnlyList<OcrLine> Lines)
{
    /// <summary>All the text, in reading order, as a single block (what is shown and stored).</summary>
    public string FullText => string.Join('\n', Lines.Select(l => l.Text));

    /// <summary>
    /// The text grouped into rows by row *position*, columns in reading order within each row.
    /// Reading a quotation table line by line as recognised can read one column at a time — the
    /// label column first, then every figure. Going by position keeps each milestone and its own
    /// figure on the same line.
    /// </summary>
    public IReadOnlyList<string> ReadingRows()
    {
        if (Lines.Count == 0) return [];

        // Line spacing is unknown; 60% of the median line height stands in for it. A line whose
        // centre lies within that distance of the current row's average centre joins that row.
        var heights = Lines.Select(l => l.Height).Where(h => h > 0).OrderBy(h => h).ToList();
        // The middle height is taken at Count / 2, so an even count uses the upper of the two
        // middle values. For example, heights 20, 22 and 30 give 22 × 0.6 = 13.2. If no height is
        // positive, 0.01 is used, so only lines with almost equal centres share a row.
        var tolerance = heights.Count == 0 ? 0.01 : heights[heights.Count / 2] * 0.6;

        var bands = new List<List<OcrLine>>();
        foreach (var line in Lines.OrderBy(l => l.Y + l.Height / 2))
        {
            var centre = line.Y + line.Height / 2;
            // Only the last band is checked, against its running average centre. Lines come in
            // centre order, so earlier bands never reopen. The average moves as lines join, which
            // lets a slightly slanted row stay together.
            var band = bands.Count > 0 &&
                Math.Abs(bands[^1].Average(l => l.Y + l.Height / 2) - centre) <= tolerance
                    ? bands[^1]
                    : null;
            if (band is null) bands.Add([line]);
            else band.Add(line);
        }

        // Cells are joined with two spaces so column breaks stay visible. Blank cells are dropped
        // first, then rows left empty.
        return bands
            .Select(r => string.Join("  ", r.OrderBy(l => l.X).Select(l => l.Text.Trim()).Where(t => t.Length > 0)))
            .Where(t => t.Length > 0)
            .ToList();
    }
}

/// <summary>
/// Reads the words off an image. The OCR technology itself lives in the host platform; the core
/// only ever sees recognised text.
/// </summary>
public interface IOcrEngine
{
    /// <summary>True on a host that can recognise text at all.</summary>
    bool IsSupported { get; }

    Task<OcrResult> RecognizeAsync(byte[] image, string contentType, CancellationToken ct = default);
}

/// <summary>A host with no OCR capability. Every call fails with a readable message.</summary>
public sealed class NullOcrEngine : IOcrEngine
{
    public bool IsSupported => false;

    /// <summary>
    /// This throws at the call rather than returning a faulted task, so callers should check
    /// IsSupported before calling.
    /// </summary>
    public Task<OcrResult> RecognizeAsync(byte[] image, string contentType, CancellationToken ct = default)
        => throw new NotSupportedException("This device has no text recognition.");
}
