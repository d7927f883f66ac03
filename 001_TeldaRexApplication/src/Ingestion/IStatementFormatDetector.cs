namespace TeldaRex.Application.Ingestion;

/// <summary>Recognises what kind of bank statement a file is (architecture.md §5.1, PDF.md §7.4–7.5).</summary>
public interface IStatementFormatDetector
{
    /// <summary>
    /// Filename-only detection. Filenames are a HINT, never authoritative
    /// (<c>FR-ING-2</c> step 5b) — anything ambiguous falls through to a
    /// text-based signature match after we have extracted the PDF.
    /// Filename hints are also subject to learned aliases (ADR-024): a file
    /// the user once checked-off as the same bank as another will silently
    /// adopt that profile here, even on a later unrelated import.
    /// </summary>
    DetectionResult Detect(IngestFile file);

    /// <summary>
    /// Refines an existing detection using the extracted PDF text (FR-ING-2
    /// step 5b). Phase 12 flow-reorder: format and account are one check-off
    /// decision, so a text-derived fingerprint <i>replaces</i> the filename
    /// hint's — the filename only bootstraps recognition (and its header/footer
    /// tells where to read the identifier from). Anything the text doesn't say
    /// falls back to the filename hint.
    /// </summary>
    DetectionResult RefineWithText(DetectionResult current, string text);
}
