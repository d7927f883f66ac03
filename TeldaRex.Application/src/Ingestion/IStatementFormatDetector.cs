namespace TeldaRex.Application.Ingestion;

/// <summary>Recognises what kind of bank statement a file is.</summary>
public interface IStatementFormatDetector
{
    /// <summary>
    /// Filename-only detection. Filenames are a HINT, never authoritative
    /// — anything ambiguous falls through to a
    /// text-based signature match after we have extracted the PDF.
    /// Filename hints are also subject to learned aliases: a file
    /// the user once checked-off as the same bank as another will silently
    /// adopt that profile here, even on a later unrelated import.
    /// </summary>
    DetectionResult Detect(IngestFile file);

    /// <summary>
    /// Refines an existing detection using the extracted PDF text.
    /// Format and account are one check-off
    /// decision, so a text-derived fingerprint <i>replaces</i> the filename
    /// hint's — the filename only bootstraps recognition (and its header/footer
    /// tells where to read the identifier from). Anything the text doesn't say
    /// falls back to the filename hint.
    /// </summary>
    DetectionResult RefineWithText(DetectionResult current, string text);
}
