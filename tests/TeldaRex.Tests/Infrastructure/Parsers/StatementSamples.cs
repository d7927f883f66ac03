/*
 * Supplies the parser tests with statement pages as plain text: three savings-account layouts and
 * four credit-card layouts. Each property is an expression-bodied getter, so every read builds a
 * fresh PdfTextModel through PdfText.Page. The raw string literal strips the indentation up to its
 * closing quotes, so each text line starts at the left edge. The account samples all open at
 * 10,000.00 and move by one debit and one salary credit, for example 10,000.00 − 450.00 +
 * 50,000.00 = 59,550.00. The card samples all open at 12,000.00 and close at 3,050.00 after the
 * same three rows.
 */
using TeldaRex.Application.Ingestion;

namespace TeldaRex.Tests.Infrastructure.Parsers;

/// <summary>One statement in each layout the parsers read, April 2025 (accounts) and Mar–Apr 2025 (cards).</summary>
internal static class StatementSamples
{
    // B/F row carries the opening balance, "Total" ends the table.
    public static PdfTextModel IciciBank => PdfText.Page("""
        ICICI Bank Limited
        Statement of Transactions in Savings Account Number 000401234567 for the period
        April 1, 2025 to April 30, 2025
        ACCOUNT HOLDERS : ASHA RAO
        DATE        MODE   PARTICULARS                 DEPOSITS   WITHDRAWALS    BALANCE
        01-04-2025         B/F                                                  10,000.00
        03-04-2025         UPI/SWIGGY/FOOD                           450.00      9,550.00
        05-04-2025         NEFT/ACME CORP/SALARY     50,000.00                  59,550.00
        Total:                                       50,000.00       450.00
        """);

    // No B/F row: the opening balance is worked back from the first row; two-digit years.
    public static PdfTextModel HdfcBank => PdfText.Page("""
        HDFC BANK Ltd.
        MR ASHA RAO
        Account Branch : INDIRANAGAR
        Account No : 50100123456789
        Statement From : 01/04/2025 To : 30/04/2025
        Date      Narration                     Withdrawal Amt.  Deposit Amt.  Closing Balance
        02/04/25  POS 416021XXXXXX1234 BIGBASKET    1,200.00                        8,800.00
        10/04/25  NEFT CR-ACME CORP                                40,000.00       48,800.00
                  SALARY APR 2025
        STATEMENT SUMMARY :-
        Opening Balance   Dr Count  Cr Count  Debits     Credits     Closing Bal
        10,000.00         1         1         1,200.00   40,000.00   48,800.00
        """);

    // Undated OPENING/CLOSING BALANCE marker rows; Debit before Credit.
    public static PdfTextModel AxisBank => PdfText.Page("""
        AXIS BANK
        ASHA RAO
        Statement of Account No : 912010012345678 for the period 01-04-2025 to 30-04-2025
        Tran Date   Chq No  Particulars                Debit       Credit      Balance    Init. Br
                    OPENING BALANCE                                            10,000.00
        02-04-2025          UPI/P2M/512345/SWIGGY      450.00                   9,550.00
                            FOOD ORDER
        07-04-2025          NEFT/ACME CORP/SALARY                  50,000.00   59,550.00
                    CLOSING BALANCE                                            59,550.00
                    TRANSACTION TOTAL                  450.00      50,000.00
        Legends used in the statement
        """);

    // The four cards post the same three rows, each in its own date and Dr/Cr style.
    public static PdfTextModel IciciCard => PdfText.Page("""
        ICICI Bank Credit Card Statement
        Card Number : 4375 XXXX XXXX 1234
        Statement Period : 16/03/2025 to 15/04/2025
        Opening Balance 12,000.00
        Closing Balance 3,050.00
        Date        Transaction Details                 Amount (in Rs)
        18/03/2025  AMAZON PAY INDIA                         2,400.00
        22/03/2025  PAYMENT RECEIVED THANK YOU              12,000.00 CR
        02/04/2025  SWIGGY BANGALORE                           650.00
        """);

    /// <summary>
    /// Only the credit row carries a suffix, here mixed-case "Cr", and dates use slashes. A Payment
    /// Due Date line sits between the billing period and the opening balance, so a reader must pass
    /// over it to reach the balances.
    /// </summary>
    public static PdfTextModel HdfcCard => PdfText.Page("""
        HDFC Bank Credit Card
        Card No: 5522 XXXX XXXX 9876
        Billing Period 16/03/2025 - 15/04/2025
        Payment Due Date 05/05/2025
        Opening Balance 12,000.00
        Closing Balance 3,050.00
        Date         Transaction Description                     Amount (in Rs.)
        18/03/2025   AMAZON PAY INDIA                             2,400.00
        22/03/2025   PAYMENT RECEIVED THANK YOU                  12,000.00 Cr
        02/04/2025   SWIGGY BANGALORE                               650.00
        """);

    /// <summary>
    /// Every row is marked Dr or Cr here, and dates use dashes. The Total Amount Due line equals
    /// the closing balance: 12,000.00 + 2,400.00 − 12,000.00 + 650.00 = 3,050.00.
    /// </summary>
    public static PdfTextModel AxisCard => PdfText.Page("""
        Axis Bank Credit Card
        Card No. 4629 XXXX XXXX 4321
        Statement Period 16-03-2025 to 15-04-2025
        Total Amount Due 3,050.00
        Opening Balance 12,000.00
        Closing Balance 3,050.00
        DATE         TRANSACTION DETAILS                         AMOUNT (Rs.)
        18-03-2025   AMAZON PAY INDIA                             2,400.00 Dr
        22-03-2025   PAYMENT RECEIVED THANK YOU                  12,000.00 Cr
        02-04-2025   SWIGGY BANGALORE                               650.00 Dr
        """);

    /// <summary>
    /// Dates use a three-letter month and a two-digit year, and these must land inside the
    /// March–April period. Only the credit is suffixed with CR. The Minimum Amount Due of 200.00 is
    /// a header line, not a transaction row.
    /// </summary>
    public static PdfTextModel SbiCard => PdfText.Page("""
        SBI Card
        Credit Card Number XXXX XXXX XXXX 5678
        Statement Period : 16-Mar-25 to 15-Apr-25
        Minimum Amount Due 200.00
        Opening Balance 12,000.00
        Closing Balance 3,050.00
        Date         Transaction Details                         Amount
        18-Mar-25    AMAZON PAY INDIA                             2,400.00
        22-Mar-25    PAYMENT RECEIVED THANK YOU                  12,000.00 CR
        02-Apr-25    SWIGGY BANGALORE                               650.00
        """);
}
