/*
 * Feeds hand-built text layers for five broker statement layouts through their equity statement
 * parsers and checks both routing and extraction. Each fixture is built by the Pdf helper as lines
 * or pages of text. All() gives a fresh instance of every parser, so the claiming test can require
 * that exactly one CanParse accepts each fixture and that none accepts a look-alike. The
 * per-parser tests then call Parse on one fixture and compare holder, account, period, warnings
 * and every row produced, using tuples so one assertion covers several fields.
 */
using TeldaRex.Application.Ingestion;
using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;
using TeldaRex.Infrastructure.Ingestion.Parsers.Equity;

namespace TeldaRex.Tests.Infrastructure.Brokers;

public class BrokerParserTests
{
    /// <summary>
    /// INR trade statement whose rows wrap. Each security name starts on the settlement line above
    /// the numbers, and for the sell it ends on the time line below. The sell row also has nothing
    /// in the ISIN column, so its name has to stand as the symbol.
    /// </summary>
    private static readonly PdfTextModel Icici = Pdf.Lines(
        "To,",
        "ASHA RAO",
        "Registered Office: ICICI Securities Limited, ICICI Venture House, Mumbai",
        "UNIQUE CLIENT CODE : 8500123456",
        "Equity Transaction Statement from 01-Apr-2024 to 31-Mar-2025",
        "Sett No Exch Order No Trade No Trade Date ISIN Security B/S Qty Rate Total Brokerage Taxes Net",
        "T+1 03-06-2024 04-06-2024 HDFC BANK",
        "2024105 NSE 1100000012345678 45678901 03-06-2024 INE040A01034 LIMITED B 10 1,520.50 15,205.00 15.21 18.40 15,238.61",
        "1 09:15:02 09:15",
        "T+1 10-12-2024 11-12-2024 TATA",
        "2024240 BSE 1100000098765432 45670002 10-12-2024 CONSULTANCY S 5 4,100.00 20,500.00 20.50 25.10 20,454.40",
        "2 14:20:11 14:20 SERVICES LTD");

    /// <summary>
    /// USD cash ledger. Each row holds a date, a time, a type code, a signed amount, a running
    /// balance and a free-text comment, covering a buy, a sell, a dividend and a dividend tax
    /// charge.
    /// </summary>
    private static readonly PdfTextModel Vested = Pdf.Lines(
        "Vested Finance - Account Statement",
        "Name ASHA RAO",
        "DriveWealth Account Number DWAB000123",
        "Date Type Amount (in USD) Balance Comment",
        "2025-05-06 11:06:58 PM SPUR 56.55 0.00 AMZN Market Buy",
        "2025-06-10 09:30:00 AM SSAL -20.25 20.25 Amazon.Com, Inc. Market Sell",
        "2025-07-01 10:00:00 AM DIV 1.20 21.45 Amazon.Com, Inc. Dividend",
        "2025-07-01 10:00:01 AM DIVTAX -0.30 21.15 Amazon.Com, Inc. Dividend Tax");

    /// <summary>
    /// Transaction history whose last entry wraps. Its date, account and description sit on one
    /// line, and its type, symbol and amounts sit on the next, with dashes in the quantity, price
    /// and commission columns.
    /// </summary>
    private static readonly PdfTextModel InteractiveBrokers = Pdf.Lines(
        "Transaction History",
        "Date Account Description Transaction Type Symbol Quantity Price Price Currency Gross Amount Commission Net Amount",
        "2025-09-30 U***1234 Alnylam Pharmaceuticals Buy ALNY 2 450.10 USD -900.20 -1.00 -901.20",
        "2025-10-02 U***1234 Alnylam Pharmaceuticals Sell ALNY -1 470.00 USD 470.00 -1.00 469.00",
        "2025-10-15 U***1234 Microsoft Corp",
        "Dividend MSFT - - - 3.32 - 3.32");

    /// <summary>
    /// Two-page stock award statement. The summary and company lines come before the lot table, and
    /// each row carries both a cost basis per share and a current price, so the test can tell which
    /// of the two is read.
    /// </summary>
    private static readonly PdfTextModel MorganStanley = Pdf.Pages(
        [
            "ASHA RAO Account Number: MS-4455-01",
            "Summary of Stock Awards",
            "Vested Shares 24 Unvested Shares 36",
            "Company: Contoso Corp",
            "Symbol Vest Date Lot Term Gain/Loss Cost Basis Cost Basis/Share Shares Price Value",
            "CTSO 15-Mar-2023 1001 Long Term $500.00 $1,000.00 $100.00 10 $150.00 $1,500.00",
            "CTSO 15-Sep-2024 1002 Short Term -$40.00 $1,200.00 $120.00 10 $116.00 $1,160.00",
        ],
        [
            // The last lot is repeated over the page break (with a zero-width space and doubled
            // spaces); the lot vested the same day but split off with 4 shares is a lot of its own.
            "CTSO 15-Sep-2024\u200B 1002  Short Term -$40.00 $1,200.00 $120.00 10 $116.00 $1,160.00",
            "CTSO 15-Sep-2024 1003 Short Term -$16.00 $480.00 $120.00 4 $116.00 $464.00",
        ]);

    /// <summary>
    /// Year-end stock plan report with an account value line and a dividend cash line that has its
    /// own full date. Its summary rows are dated only by month and day, and the second summary row
    /// wraps onto a following line.
    /// </summary>
    private static readonly PdfTextModel Fidelity = Pdf.Lines(
        "Fidelity Stock Plan Services",
        "YEAR-END INVESTMENT REPORT",
        "January 1, 2024 - December 31, 2024",
        "ASHA RAO",
        "Participant Number: I01234567",
        "Ending Account Value as of Dec 31, 2024 ** $12,345.67",
        "$12.34 USD Dec-12-2024 Shareholder Dividend Payment",
        "Custom transaction summary",
        "06/28 MICROSOFT CORP ESPP 594918104 You Bought 12.345 $400.50",
        "12/20 MICROSOFT CORP",
        "ESPP 594918104 You Sold 5.000 $430.25");

    /// <summary>
    /// A new set is built on each call. Order matters only for the claimed list, which is expected
    /// to hold at most one name.
    /// </summary>
    private static IEquityStatementParser[] All() =>
    [
        new IciciSecuritiesParser(), new VestedParser(), new InteractiveBrokersParser(),
        new MorganStanleyParser(), new FidelityStockPlanParser(),
    ];

    [Fact]
    public void Each_statement_is_claimed_by_its_own_broker_parser_and_no_other()
    {
        // Pairs each fixture with the broker name its parser must report, or with null when no
        // parser may claim the text.
        var cases = new (PdfTextModel Text, string? Broker)[]
        {
            (Icici, "ICICI Securities"), (Vested, "Vested"), (InteractiveBrokers, "Interactive Brokers"),
            (MorganStanley, "Morgan Stanley"), (Fidelity, "Fidelity ESPP"),
            // Another broker's statement naming an ICICI Bank payout account is not ICICI Securities'.
            (Pdf.Lines("HDFC Securities Limited", "Equity Transaction Statement from 01-Apr-2024 to 31-Mar-2025",
                "Payout bank account: ICICI Bank XXXX1234"), null),
        };
        foreach (var (text, broker) in cases)
        {
            // Runs CanParse on every parser, so a fixture matched by two parsers yields two names
            // and fails the equality below.
            var claimed = All().Where(p => p.CanParse(text)).Select(p => p.BrokerName).ToList();
            Assert.Equal(broker is null ? [] : [broker], claimed);
        }
    }

    [Fact]
    public void Icici_reads_holder_period_and_wrapped_trade_rows()
    {
        var s = new IciciSecuritiesParser().Parse(Icici);

        // The expected holder, client code and period are the values printed on the fixture's
        // header lines, with the dd-MMM-yyyy dates of the title turned into DateOnly.
        Assert.Equal(("ASHA RAO", "8500123456"), (s.AccountHolder, s.AccountNumber));
        Assert.Equal((new DateOnly(2024, 4, 1), new DateOnly(2025, 3, 31)), (s.PeriodStart, s.PeriodEnd));
        Assert.Empty(s.Warnings);
        Assert.Collection(s.Trades,
            buy =>
            {
                // The trade date is the row's trade-date column, 03-06-2024, read day first as 3
                // June.
                Assert.Equal((new DateOnly(2024, 6, 3), TradeType.Buy, EquityRowKind.Trade), (buy.TradeDate, buy.Type, buy.Kind));
                Assert.Equal(("INE040A01034", "INE040A01034", "HDFC BANK LIMITED"), (buy.Symbol, buy.Isin, buy.SecurityName));
                // For a buy the charges are added on top: 15,205.00 + 15.21 + 18.40 = 15,238.61.
                // Fees and taxes are kept as separate fields rather than summed.
                Assert.Equal((10m, 1520.50m, 15.21m, 18.40m, 15238.61m), (buy.Quantity, buy.Price, buy.Fees, buy.Taxes, buy.NetAmount));
                // The fixture has no currency column, so INR comes from the parser itself for this
                // layout.
                Assert.Equal("INR", buy.Currency);
            },
            sell =>
            {
                // No ISIN: the name stitched from the lines above and below stands in as the symbol.
                Assert.Equal((new DateOnly(2024, 12, 10), TradeType.Sell), (sell.TradeDate, sell.Type));
                // The name is assembled in print order: the first word from the line above, the
                // middle word from the trade row, and the last two words from the line below.
                Assert.Equal(("TATA CONSULTANCY SERVICES LTD", null), (sell.Symbol, sell.Isin));
                // For a sell the charges come off: 20,500.00 − 20.50 − 25.10 = 20,454.40, the cash
                // received.
                Assert.Equal((5m, 4100m, 20.50m, 25.10m, 20454.40m), (sell.Quantity, sell.Price, sell.Fees, sell.Taxes, sell.NetAmount));
            });
    }

    [Fact]
    public void Vested_reads_usd_amounts_as_units_and_keeps_cash_rows_apart()
    {
        var s = new VestedParser().Parse(Vested);

        Assert.Equal(("ASHA RAO", "DWAB000123", "USD"), (s.AccountHolder, s.AccountNumber, s.StatementCurrency));
        // TradeCount is 2 while Trades holds four rows, so the count leaves out the dividend and
        // tax rows.
        Assert.Equal(2, s.TradeCount);
        Assert.Empty(s.Warnings);
        Assert.All(s.Trades, t => Assert.Equal("USD", t.Currency));
        // A buy's dollar amount becomes its quantity at a price of 1, so 56.55 USD reads as 56.55
        // units. The dividend likewise carries its 1.20 as the quantity, with a price of 0.
        Assert.Collection(s.Trades,
            buy => Assert.Equal((new DateOnly(2025, 5, 6), TradeType.Buy, "AMZN", 56.55m, 1m),
                (buy.TradeDate, buy.Type, buy.Symbol, buy.Quantity, buy.Price)),
            // The statement prints a sale as a negative amount; the quantity sold is positive.
            sell => Assert.Equal((new DateOnly(2025, 6, 10), TradeType.Sell, EquityRowKind.Trade, "Amazon.Com, Inc.", 20.25m, 1m),
                (sell.TradeDate, sell.Type, sell.Kind, sell.Symbol, sell.Quantity, sell.Price)),
            div => Assert.Equal((new DateOnly(2025, 7, 1), TradeType.Dividend, "Amazon.Com, Inc.", 1.20m, 0m),
                (div.TradeDate, div.Type, div.Symbol, div.Quantity, div.Price)),
            // "Dividend Tax" is cut off whole, not read as "… Tax" + "Dividend"; a charge keeps its sign.
            tax => Assert.Equal((TradeType.Unknown, EquityRowKind.Cash, "Amazon.Com, Inc.", -0.30m, "DIVTAX"),
                (tax.Type, tax.Kind, tax.Symbol, tax.Quantity, tax.Notes)));
    }

    [Fact]
    public void Interactive_Brokers_reads_trades_and_a_wrapped_dividend_under_the_last_date()
    {
        var s = new InteractiveBrokersParser().Parse(InteractiveBrokers);

        // Two trades are counted among three rows, so the dividend is the row left out of the
        // count.
        Assert.Equal(2, s.TradeCount);
        Assert.Empty(s.Warnings);
        // The dividend is dated 2025-10-15, taken from the description line above, because its own
        // line starts with the transaction type and has no date.
        Assert.Collection(s.Trades,
            buy =>
            {
                Assert.Equal((new DateOnly(2025, 9, 30), TradeType.Buy, "ALNY", "USD"), (buy.TradeDate, buy.Type, buy.Symbol, buy.Currency));
                // The commission is printed as -1.00 but stored as a positive fee of 1. The net
                // keeps the statement's sign: -900.20 gross plus -1.00 gives -901.20 paid out.
                Assert.Equal((2m, 450.10m, 1m, -901.20m), (buy.Quantity, buy.Price, buy.Fees, buy.NetAmount));
            },
            // IB prints a sale's quantity negative; the row keeps a positive quantity and a cash-in net.
            sell => Assert.Equal((new DateOnly(2025, 10, 2), TradeType.Sell, 1m, 470m, 1m, 469m),
                (sell.TradeDate, sell.Type, sell.Quantity, sell.Price, sell.Fees, sell.NetAmount)),
            div => Assert.Equal((new DateOnly(2025, 10, 15), TradeType.Dividend, EquityRowKind.Dividend, "MSFT", 3.32m, 0m, "USD"),
                (div.TradeDate, div.Type, div.Kind, div.Symbol, div.Quantity, div.Price, div.Currency)));
    }

    [Fact]
    public void Morgan_Stanley_reads_rsu_lots_once_each_at_their_vest_value()
    {
        // Parse reads both pages. The lot repeated at the top of the second page must not become a
        // fourth row.
        var s = new MorganStanleyParser().Parse(MorganStanley);

        Assert.Equal(("ASHA RAO", "MS-4455-01", "USD"), (s.AccountHolder, s.AccountNumber, s.StatementCurrency));
        // No warning is raised for the repeated lot, so the duplicate is dropped without notice.
        Assert.Empty(s.Warnings);
        Assert.All(s.Trades, t =>
        {
            Assert.Equal((TradeType.VestRsu, EquityRowKind.Trade, "CTSO", "Contoso Corp", "USD"),
                (t.Type, t.Kind, t.Symbol, t.SecurityName, t.Currency));
            Assert.Equal(t.TradeDate, t.AcquiredDate);
            // A vest is its own acquisition: the acquired date equals the vest date, and the cost
            // basis per share doubles as the price.
            Assert.Equal(t.Price, t.CostBasisPerShare);
        });
        // The price is the per-share cost basis (the vest FMV), not today's market price.
        Assert.Equal(
            [
                ("1001", new DateOnly(2023, 3, 15), LotTerm.LongTerm, 10m, 100m),
                ("1002", new DateOnly(2024, 9, 15), LotTerm.ShortTerm, 10m, 120m),
                ("1003", new DateOnly(2024, 9, 15), LotTerm.ShortTerm, 4m, 120m),
            ],
            s.Trades.Select(t => (t.LotId, t.TradeDate, t.Term, t.Quantity, t.Price)));
    }

    [Fact]
    public void Fidelity_reads_account_value_espp_activity_and_dividend_cash()
    {
        var s = new FidelityStockPlanParser().Parse(Fidelity);

        Assert.Equal(("ASHA RAO", "I01234567"), (s.AccountHolder, s.AccountNumber));
        // The account value and valuation date both come from the single "Ending Account Value as
        // of" line, whose Dec 31, 2024 becomes 2024-12-31.
        Assert.Equal((12345.67m, new DateOnly(2024, 12, 31)), (s.AccountValue, s.ValuationDate));
        Assert.Equal((new DateOnly(2024, 1, 1), new DateOnly(2024, 12, 31)), (s.PeriodStart, s.PeriodEnd));
        Assert.Empty(s.Warnings);

        // Assert.Single with a predicate also fails when more than one ESPP purchase is produced,
        // so a duplicated row would be caught here.
        var bought = Assert.Single(s.Trades, t => t.Type == TradeType.EsppPurchase);
        Assert.Equal((new DateOnly(2024, 6, 28), "MSFT", "MICROSOFT CORP", 12.345m, 400.50m),
            (bought.TradeDate, bought.Symbol, bought.SecurityName, bought.Quantity, bought.Price));
        // The purchase row prints only 06/28; the year 2024 comes from the report period. Its
        // acquisition date and cost basis per share repeat the trade date and price.
        Assert.Equal((new DateOnly(2024, 6, 28), 400.50m), (bought.AcquiredDate, bought.CostBasisPerShare));

        // Wrapped over two lines; a sale carries no acquisition of its own.
        var sold = Assert.Single(s.Trades, t => t.Type == TradeType.Sell);
        Assert.Equal((new DateOnly(2024, 12, 20), "MSFT", 5m, 430.25m, null), (sold.TradeDate, sold.Symbol, sold.Quantity, sold.Price, sold.AcquiredDate));

        // The dividend line is the only row whose Kind is not Trade. Its 12.34 amount becomes the
        // quantity, and its date is the Dec-12-2024 printed on that line.
        var cash = Assert.Single(s.Trades, t => t.Kind != EquityRowKind.Trade);
        Assert.Equal((new DateOnly(2024, 12, 12), TradeType.Dividend, 12.34m, "USD"), (cash.TradeDate, cash.Type, cash.Quantity, cash.Currency));
    }

    [Fact]
    public void Fidelity_dates_a_December_row_of_a_January_summary_in_the_year_before_and_drops_page_repeats()
    {
        // Page one gives the period and a 12/31 purchase. Page two repeats that purchase under the
        // repeated summary heading and adds a 01/15 sale.
        var s = new FidelityStockPlanParser().Parse(Pdf.Pages(
            ["NetBenefits", "Custom transaction summary", "December 1, 2024 - January 31, 2025",
             "12/31 MICROSOFT CORP ESPP You Bought 3.100 $421.00"],
            ["Custom transaction summary", "12/31 MICROSOFT CORP ESPP You Bought 3.100 $421.00",
             "01/15 MICROSOFT CORP ESPP You Sold 1.000 $430.00"]));

        // Exactly two rows are expected. Within the December 2024 to January 2025 period, 12/31
        // falls in 2024 and 01/15 in 2025, and the repeated 12/31 row counts only once.
        Assert.Equal(
            [(new DateOnly(2024, 12, 31), TradeType.EsppPurchase), (new DateOnly(2025, 1, 15), TradeType.Sell)],
            s.Trades.Select(t => (t.TradeDate, t.Type)));
    }
}
