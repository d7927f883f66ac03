using TeldaRex.Application.Ingestion;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Writer;

namespace TeldaRex.Infrastructure.Ingestion.Unlock;

/// <summary>
/// Opens a PDF with PdfPig, trying the empty password and then each candidate in order. An
/// encrypted file that opens is copied page by page into a new, unencrypted document, so what
/// leaves here never needs a password again.
/// </summary>
public sealed class PdfPigUnlockService : IPdfUnlockService
{
    public UnlockResult Unlock(byte[] pdf, IReadOnlyList<PasswordCandidate> candidates)
    {
        try
        {
            using var plain = PdfDocument.Open(pdf, new ParsingOptions { Passwords = [], UseLenientParsing = true });
            return plain.IsEncrypted
                ? new UnlockResult(UnlockOutcome.DecryptedNoPassword, Decrypted(plain), "no password")
                : new UnlockResult(UnlockOutcome.NotEncrypted, pdf, "");
        }
        catch (PdfDocumentEncryptedException)
        {
        }
        catch (Exception)
        {
            return new UnlockResult(UnlockOutcome.Failed, pdf, "");
        }

        foreach (var candidate in candidates)
        {
            try
            {
                using var document = PdfDocument.Open(pdf, new ParsingOptions { Password = candidate.Password, UseLenientParsing = true });
                return new UnlockResult(UnlockOutcome.DecryptedWithPassword, Decrypted(document), candidate.Pattern, candidate.Password);
            }
            catch (PdfDocumentEncryptedException)
            {
            }
            catch (Exception)
            {
                return new UnlockResult(UnlockOutcome.Failed, pdf, candidate.Pattern);
            }
        }
        return new UnlockResult(UnlockOutcome.NeedsPassword, pdf, "");
    }

    private static byte[] Decrypted(PdfDocument document)
    {
        using var builder = new PdfDocumentBuilder();
        for (var page = 1; page <= document.NumberOfPages; page++) builder.AddPage(document, page);
        return builder.Build();
    }
}
