/*
 * Checks that the format detector, given a statement's text, names the document kind, institution
 * code, bank and statement kind. It then checks that this detection leads exactly one registered
 * parser to accept the text. FixedText replaces PDF extraction with a prepared text model, so the
 * file's bytes play no part in what is detected.
 */
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Ingestion.Detection;
using TeldaRex.Infrastructure.Ingestion.Parsers;

namespace TeldaRex.Tests.Infrastructure.Parsers;

public class StatementFormatDetectorTests
{
    /// <summary>
    /// Ignores the bytes and the password and returns the same text on every call.
    /// </summary>
    private sealed class FixedText(PdfTextModel text) : IPdfTextExtractor
    {
        public PdfTextModel Extract(byte[] pdf, string? password = null) => text;
    }

    private static readonly IStatementParser[] Registered =
    [
        new IciciBankStatementParser(), new IciciCardStatementParser(), new HdfcBankStatementParser(), new HdfcCardStatementParser(),
        new AxisBankStatementParser(), new AxisCardStatementParser(), new SbiCardStatementParser(),
    ];

    /// <summary>
    /// The bank and card layouts of one bank share an institution code and a bank profile, so only
    /// the statement kind tells their parsers apart.
    /// </summary>
    public static TheoryData<PdfTextModel, string, BankProfile, StatementKind, Type> Layouts => new()
    {
        { StatementSamples.IciciBank, "ICICI_BANK", BankProfile.Icici, StatementKind.BankAccount, typeof(IciciBankStatementParser) },
        { StatementSamples.HdfcBank, "HDFC_BANK", BankProfile.Hdfc, StatementKind.BankAccount, typeof(HdfcBankStatementParser) },
        { StatementSamples.AxisBank, "AXIS_BANK", BankProfile.Axis, StatementKind.BankAccount, typeof(AxisBankStatementParser) },
        { StatementSamples.IciciCard, "ICICI_BANK", BankProfile.Icici, StatementKind.CreditCard, typeof(IciciCardStatementParser) },
        { StatementSamples.HdfcCard, "HDFC_BANK", BankProfile.Hdfc, StatementKind.CreditCard, typeof(HdfcCardStatementParser) },
        { StatementSamples.AxisCard, "AXIS_BANK", BankProfile.Axis, StatementKind.CreditCard, typeof(AxisCardStatementParser) },
        { StatementSamples.SbiCard, "SBI_CARD", BankProfile.Sbi, StatementKind.CreditCard, typeof(SbiCardStatementParser) },
    };

    [Theory]
    [MemberData(nameof(Layouts))]
    public void The_first_page_picks_the_bank_the_statement_kind_and_so_one_parser(
        PdfTextModel text, string code, BankProfile bank, StatementKind kind, Type parser)
    {
        var detection = new StatementFormatDetector(new FixedText(text)).Detect(new IngestFile("statement.pdf", [0x25]));

        Assert.Equal((DocumentKind.Pdf, code, bank, kind), (detection.DocumentKind, detection.InstitutionCode, detection.Bank, detection.StatementKind));
        // Assert.Single fails if no parser, or more than one, accepts, so any overlap between two
        // parsers' CanParse shows up here.
        Assert.Equal(parser, Assert.Single(Registered, p => p.CanParse(detection, text)).GetType());
    }
}
