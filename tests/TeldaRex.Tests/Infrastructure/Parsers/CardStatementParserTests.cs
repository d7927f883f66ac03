/*
 * A single theory runs each of the four credit-card parsers over its own sample and expects
 * identical results from all of them. Purchases come out negative and payments positive. The
 * balances are amounts owed: 12,000 + 2,400 − 12,000 + 650 = 3,050.
 */
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Ingestion.Parsers;

namespace TeldaRex.Tests.Infrastructure.Parsers;

public class CardStatementParserTests
{
    /// <summary>
    /// Pairs each institution code with its parser and sample. The same code is fed in through the
    /// detection result and is expected back as InstitutionCode.
    /// </summary>
    public static TheoryData<string, IStatementParser, PdfTextModel> Cards => new()
    {
        { "ICICI_BANK", new IciciCardStatementParser(), StatementSamples.IciciCard },
        { "HDFC_BANK", new HdfcCardStatementParser(), StatementSamples.HdfcCard },
        { "AXIS_BANK", new AxisCardStatementParser(), StatementSamples.AxisCard },
        { "SBI_CARD", new SbiCardStatementParser(), StatementSamples.SbiCard },
    };

    [Theory]
    [MemberData(nameof(Cards))]
    public void Each_card_reads_period_balances_and_signs_purchases_out_and_payments_in(string code, IStatementParser parser, PdfTextModel text)
    {
        var s = parser.Parse(new DetectionResult(DocumentKind.Pdf, code, BankProfile.Unknown, StatementKind.CreditCard, 1), text);

        Assert.Equal(code, s.InstitutionCode);
        Assert.Equal((new DateOnly(2025, 3, 16), new DateOnly(2025, 4, 15)), (s.PeriodStart, s.PeriodEnd));
        Assert.Equal((12_000m, 3_050m), (s.OpeningBalance, s.ClosingBalance));
        Assert.Equal(
            [
                (new DateOnly(2025, 3, 18), -2_400m, "AMAZON PAY INDIA"),
                (new DateOnly(2025, 3, 22), 12_000m, "PAYMENT RECEIVED THANK YOU"),
                (new DateOnly(2025, 4, 2), -650m, "SWIGGY BANGALORE"),
            ],
            s.Transactions.Select(t => (t.Date, t.SignedAmount, t.Description)).ToArray());
    }
}
