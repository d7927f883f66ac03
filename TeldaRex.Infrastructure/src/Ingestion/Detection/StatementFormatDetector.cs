/*
 * Classifies an incoming statement file by its document kind, issuing bank and statement kind,
 * with a confidence score. The extension sets the document kind. A sender found in the sender
 * table then fixes the bank, code and statement kind at 0.95 confidence. Failing that, a PDF has
 * its page-one text scored by keyword counts, and any hit gives a 0.6 result. Otherwise the issuer
 * stays unknown at 0. RefineWithText later runs the same keyword sniff on fuller text, but only
 * while the bank is still unknown.
 */
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Infrastructure.Ingestion.Detection;

/// <summary>
/// Default rule-based detector: the document kind comes from the extension;
/// a trusted sender maps to a known bank; otherwise a text sniff of the first
/// PDF page (bank name mentions plus statement dialect words) picks the issuer.
/// Unknown content still classifies by extension — the issuer is refined later
/// when the document text is parsed.
/// </summary>
public sealed class StatementFormatDetector : IStatementFormatDetector
{
    private readonly IPdfTextExtractor _textExtractor;

    /// <summary>
    /// The lookup ignores case, and the sender is trimmed before it. Each entry fixes the statement
    /// kind too, so for these senders the text never decides between card and account.
    /// </summary>
    private static readonly Dictionary<string, (string Code, BankProfile Profile, StatementKind Kind)> BySender =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["estatement@icicibank.com"] = ("ICICI_BANK", BankProfile.Icici, StatementKind.BankAccount),
            ["estatement@icici.bank.in"] = ("ICICI_BANK", BankProfile.Icici, StatementKind.BankAccount),
            ["credit_cards@icicibank.com"] = ("ICICI_BANK", BankProfile.Icici, StatementKind.CreditCard),
            ["credit_cards@icici.bank.in"] = ("ICICI_BANK", BankProfile.Icici, StatementKind.CreditCard),
            ["hdfcbanksmartstatement@hdfcbank.net"] = ("HDFC_BANK", BankProfile.Hdfc, StatementKind.BankAccount),
            ["emailstatements.cards@hdfcbank.net"] = ("HDFC_BANK", BankProfile.Hdfc, StatementKind.CreditCard),
            ["statements@axisbank.com"] = ("AXIS_BANK", BankProfile.Axis, StatementKind.BankAccount),
            ["cc.statements@axisbank.com"] = ("AXIS_BANK", BankProfile.Axis, StatementKind.CreditCard),
            ["statements@sbicard.com"] = ("SBI_CARD", BankProfile.Sbi, StatementKind.CreditCard),
        };

    public StatementFormatDetector(IPdfTextExtractor textExtractor) => _textExtractor = textExtractor;

    public DetectionResult Detect(IngestFile file)
    {
        // The match is exact and case-sensitive, so any extension other than these four lowercase
        // forms yields Unknown.
        DocumentKind kind = file.Extension switch
        {
            ".pdf" => DocumentKind.Pdf,
            ".csv" => DocumentKind.Csv,
            ".xls" or ".xlsx" => DocumentKind.Excel,
            _ => DocumentKind.Unknown,
        };

        // A known sender wins for every document kind, and no content is read.
        if (file.SenderAddress is { } sender && BySender.TryGetValue(sender.Trim(), out var known))
        {
            return new DetectionResult(kind, known.Code, known.Profile, known.Kind, 0.95);
        }

        if (kind == DocumentKind.Pdf)
        {
            string? page1 = SafeFirstPageText(file.Content);
            if (page1 is not null && Sniff(page1) is { } sniffed)
            {
                // Sniff always builds a Pdf result, so `with` copies in the detected kind.
                return sniffed with { DocumentKind = kind };
            }
        }

        return new DetectionResult(kind, null, BankProfile.Unknown, StatementKind.Unknown, 0d);
    }

    public DetectionResult RefineWithText(DetectionResult current, string text)
    {
        // An identified bank is never overwritten, and blank text has nothing to score.
        if (current.Bank != BankProfile.Unknown || string.IsNullOrWhiteSpace(text))
        {
            return current;
        }
        // Sniff hardcodes Pdf, so the caller's document kind is kept.
        return Sniff(text) is { } sniffed ? sniffed with { DocumentKind = current.DocumentKind } : current;
    }

    private static DetectionResult? Sniff(string text)
    {
        string upper = text.ToUpperInvariant();
        StatementKind stmtKind = SniffKind(upper);

        // A full phrase scores 5 and each bare mention scores 1. The bare token also matches
        // inside the phrase, so one "HDFC BANK" plus two lone "HDFC" gives 5 + 3 = 8. The last
        // candidate has no bare-token score and is always CreditCard.
        var candidates = new[]
        {
            ("ICICI_BANK", BankProfile.Icici, stmtKind, Count(upper, "ICICI BANK") * 5 + Count(upper, "ICICI")),
            ("HDFC_BANK", BankProfile.Hdfc, stmtKind, Count(upper, "HDFC BANK") * 5 + Count(upper, "HDFC")),
            ("AXIS_BANK", BankProfile.Axis, stmtKind, Count(upper, "AXIS BANK") * 5 + Count(upper, "AXIS")),
            ("SBI_CARD", BankProfile.Sbi, StatementKind.CreditCard, (Count(upper, "SBI CARD") + Count(upper, "SBICARD")) * 5),
        };
        // On ties MaxBy keeps the first maximal element, so array order breaks ties.
        var best = candidates.MaxBy(s => s.Item4);
        // If every score is zero, null is returned and the caller falls back to its own result.
        return best.Item4 > 0
            ? new DetectionResult(DocumentKind.Pdf, best.Item1, best.Item2, best.Item3, 0.6)
            : null;
    }

    private static int Count(string haystack, string needle)
    {
        int c = 0;
        // This counts non-overlapping ordinal matches: the search resumes just past each hit. It
        // runs on upper-cased text, so the count is case-insensitive in effect.
        for (int i = 0; (i = haystack.IndexOf(needle, i, StringComparison.Ordinal)) >= 0; i += needle.Length)
        {
            c++;
        }
        return c;
    }

    private static StatementKind SniffKind(string upper)
    {
        // Account phrases are tested first, so text with both account and card wording counts as
        // BankAccount. Text with neither also defaults to BankAccount.
        if (upper.Contains("SAVINGS ACCOUNT") || upper.Contains("SAVINGS A/C") ||
            upper.Contains("CURRENT ACCOUNT") || upper.Contains("STATEMENT OF TRANSACTIONS"))
        {
            return StatementKind.BankAccount;
        }
        if (upper.Contains("MINIMUM AMOUNT DUE") || upper.Contains("TOTAL AMOUNT DUE") ||
            upper.Contains("CREDIT CARD STATEMENT") || upper.Contains("PAYMENT DUE DATE") ||
            upper.Contains("STATEMENT FOR CREDIT CARD"))
        {
            return StatementKind.CreditCard;
        }
        return StatementKind.BankAccount;
    }

    private string? SafeFirstPageText(byte[] pdf)
    {
        try
        {
            // The lines of page one are joined with newlines. A page with no text yields an empty
            // string, which then scores zero in Sniff.
            IEnumerable<string> firstPage = _textExtractor.Extract(pdf, null).Lines
                .Where(l => l.PageNumber == 1)
                .Select(l => l.Text);
            return string.Join('\n', firstPage);
        }
        catch
        {
            return null; // an extraction failure must not break detection
        }
    }
}
