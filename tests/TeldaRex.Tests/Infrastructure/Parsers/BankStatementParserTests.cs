/*
 * Runs the three bank-account parsers on sample statements and on small hand-laid pages, checking
 * the period, the opening and closing balances, and the signed postings. Parse supplies a
 * detection result with no institution code and an unknown bank, so each parser is driven directly
 * rather than chosen by detection. Postings reduces each transaction to its date, signed amount
 * and description, so a whole statement compares in one assertion. Withdrawals come back negative
 * and deposits positive.
 */
using TeldaRex.Application.Ingestion;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Ingestion.Parsers;

namespace TeldaRex.Tests.Infrastructure.Parsers;

public class BankStatementParserTests
{
    private static ExtractedStatement Parse(IStatementParser parser, PdfTextModel text) =>
        parser.Parse(new DetectionResult(DocumentKind.Pdf, null, BankProfile.Unknown, StatementKind.BankAccount, 1), text);

    private static (DateOnly, decimal, string)[] Postings(ExtractedStatement s) =>
        s.Transactions.Select(t => (t.Date, t.SignedAmount, t.Description)).ToArray();

    private static DateOnly Apr(int day) => new(2025, 4, day);

    [Fact]
    public void Icici_reads_the_period_the_bf_opening_and_each_column()
    {
        var s = Parse(new IciciBankStatementParser(), StatementSamples.IciciBank);

        Assert.Equal((Apr(1), Apr(30)), (s.PeriodStart, s.PeriodEnd));
        // The closing balance follows from the opening and the postings: 10,000 − 450 + 50,000 =
        // 59,550.
        Assert.Equal((10_000m, 59_550m), (s.OpeningBalance, s.ClosingBalance));
        Assert.Equal([(Apr(3), -450m, "UPI/SWIGGY/FOOD"), (Apr(5), 50_000m, "NEFT/ACME CORP/SALARY")], Postings(s));
        Assert.Empty(s.Warnings);
    }

    [Fact]
    public void Hdfc_works_the_opening_back_from_the_first_row_and_joins_a_wrapped_narration()
    {
        var s = Parse(new HdfcBankStatementParser(), StatementSamples.HdfcBank);

        Assert.Equal((Apr(1), Apr(30)), (s.PeriodStart, s.PeriodEnd));
        // The opening of 10,000 is worked back from the first row. The closing then checks out as
        // 10,000 − 1,200 + 40,000 = 48,800.
        Assert.Equal((10_000m, 48_800m), (s.OpeningBalance, s.ClosingBalance));
        Assert.Equal(
            [(Apr(2), -1_200m, "POS 416021XXXXXX1234 BIGBASKET"), (Apr(10), 40_000m, "NEFT CR-ACME CORP SALARY APR 2025")],
            Postings(s));
        Assert.Empty(s.Warnings);
    }

    [Fact]
    public void Axis_takes_the_balances_from_its_marker_rows_and_skips_the_totals()
    {
        var s = Parse(new AxisBankStatementParser(), StatementSamples.AxisBank);

        Assert.Equal((Apr(1), Apr(30)), (s.PeriodStart, s.PeriodEnd));
        // Only the two real entries appear among the postings, so neither the marker rows nor the
        // totals row may become a transaction.
        Assert.Equal((10_000m, 59_550m), (s.OpeningBalance, s.ClosingBalance));
        Assert.Equal(
            [(Apr(2), -450m, "UPI/P2M/512345/SWIGGY FOOD ORDER"), (Apr(7), 50_000m, "NEFT/ACME CORP/SALARY")],
            Postings(s));
        Assert.Empty(s.Warnings);
    }

    [Fact]
    public void Particulars_centred_on_a_textless_row_stay_with_that_row_not_the_next()
    {
        // Two-line particulars printed around the amount row: one line 5 pt above it, one 5 pt below,
        // and the next transaction only 20 pt further down.
        var s = Parse(new IciciBankStatementParser(), PdfText.At(
            (760, "DATE        MODE   PARTICULARS                 DEPOSITS   WITHDRAWALS    BALANCE"),
            (748, "01-04-2025         B/F                                                  10,000.00"),
            (735, "                   UPI/512345/SWIGGY"),
            (730, "03-04-2025                                                   450.00      9,550.00"),
            (725, "                   FOOD ORDER"),
            (715, "                   NEFT/N123/ACME CORP"),
            (710, "05-04-2025                                   50,000.00                  59,550.00"),
            (705, "                   SALARY APRIL")));

        Assert.Equal(["UPI/512345/SWIGGY FOOD ORDER", "NEFT/N123/ACME CORP SALARY APRIL"], s.Transactions.Select(t => t.Description));
    }

    [Fact]
    public void A_row_with_only_a_balance_moves_by_the_balance_difference()
    {
        // Sweeps print their amount in the sweep columns, which are ignored: the balance tells the movement.
        var s = Parse(new IciciBankStatementParser(), PdfText.Page("""
            DATE        PARTICULARS            DEPOSITS  WITHDRAWALS  AUTOSWEEP  REVERSE SWEEP   BALANCE
            01-04-2025  B/F                                                                     80,000.00
            02-04-2025  SWEEP TO FD 123                              50,000.00                  30,000.00
            20-04-2025  SWEEP FROM FD 123                                       20,000.00       50,000.00
            """));

        // Each movement is the balance difference: 30,000 − 80,000 = −50,000 and 50,000 − 30,000 =
        // +20,000. The 80,000 B/F row is the opening, not a posting.
        Assert.Equal([(Apr(2), -50_000m, "SWEEP TO FD 123"), (Apr(20), 20_000m, "SWEEP FROM FD 123")], Postings(s));
        Assert.Equal((80_000m, 50_000m), (s.OpeningBalance, s.ClosingBalance));
    }
}
