namespace TeldaRex.Application.Ingestion;

/// <summary>Text layer (and page count / encryption state) of an opened PDF.</summary>
public interface IPdfTextExtractor
{
    /// <summary>
    /// Opens the document with the given password and reads the text layer.
    /// An unencrypted document's owner password still decrypts it, so this works
    /// on PDFs that merely carry permission restrictions.
    /// </summary>
    /// <exception cref="TeldaRex.Domain.Errors.TeldaRexException">
    /// <c>Import.PdfPasswordRequired</c> (still encrypted) or
    /// <c>Import.PdfPasswordIncorrect</c>.
    /// </exception>
    PdfTextModel Extract(byte[] pdf, string? password = null);
}
