using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion;

/// <summary>
/// A fully assembled statement: produced by CSV/Excel directly, by the agentic column mapper,
/// or by the email pipeline.  Once extracted it flows identically through the orchestrator.
/// </summary>
public sealed record ExtractedStatement
{
    /// <summary>Account holder / account name extracted from the document header (may be <c>null</c>).</summary>
    public string? AccountName { get; init; }
    /// <summary>Account number or masked account number.  Combined with <see cref="InstitutionCode"/> to detect duplicate statements across different export formats.</summary>
    public string? AccountNumber { get; init; }
    public string? AccountTypeHint { get; init; }
    /// <summary>
    /// Structured institution code (<c>sbi</c>, <c>hdfc</c>, <c>icici</c>, <c>axis</c>).
    /// Populated by the column mapper from masthead text.  The orchestrator uses this as a
    /// match key against seeded <see cref="TeldaRex.Domain.Entities.Bank"/> rows.
    /// May be <c>null</c> for templates whose masthead does not include a recognisable bank name.
    /// </summary>
    public string? InstitutionCode { get; init; }
    /// <summary>Legacy bank name string; kept alongside <see cref="InstitutionCode"/> for backward compatibility.</summary>
    public string? BankName { get; init; }
    public string? Branch { get; init; }
    public string? Ifsc { get; init; }
    public string? Source { get; init; }
    /// <summary>
    /// Filled from the rows' minimum and maximum dates when PeriodFromRows is set.
    /// </summary>
    public DateOnly? PeriodStart { get; init; }
    public DateOnly? PeriodEnd { get; init; }
    /// <summary>
    /// When <see langword="true"/>, <see cref="PeriodStart"/>/<see cref="PeriodEnd"/> were
    /// <b>not</b> extracted from a document period statement but derived from the
    /// min/max of the parsed transaction rows (fallback path for SBI/HDFC/ICICI account-navigator
    /// excel downloads that carry no summary period block).
    /// The orchestrator uses this flag to decide whether a period mismatch warning is warranted:
    /// a row-derived period always covers exactly the rows present, so
    /// <c>OutOfPeriodTransactionsWarning</c> and <c>PeriodMismatchWarning</c> are suppressed.
    /// </summary>
    public bool PeriodFromRows { get; init; }
    /// <summary>
    /// Null opening or closing balance makes BalanceReconciles return null.
    /// </summary>
    public decimal? OpeningBalance { get; init; }
    public decimal? ClosingBalance { get; init; }
    /// <summary>
    /// Defaults to an empty list so Sum in BalanceReconciles never sees null.
    /// </summary>
    public IReadOnlyList<ExtractedTransaction> Transactions { get; init; } = Array.Empty<ExtractedTransaction>();
    /// <summary>Per-field extraction confidence (0..1): detect/header/rows/balance.</summary>
    public IReadOnlyDictionary<string, double> FieldConfidences { get; init; } = new Dictionary<string, double>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Opening + credits − debits ≈ closing (within <paramref name="tolerance"/>).</summary>
    public bool? BalanceReconciles(decimal tolerance = 0.01m)
    {
        // Without both balances there is nothing to reconcile, so the result is null rather than
        // false; an empty transaction list with both balances still compares opening against
        // closing.
        if (OpeningBalance is null || ClosingBalance is null) return null;
        // Credits add and debits subtract, so a row with neither set contributes zero.
        var net = Transactions.Sum(t => t.SignedAmount);
        // Example: opening 1000.00, credit 250.00, debit 100.00 gives 1150.00; a closing of
        // 1150.01 still reconciles at the default tolerance, 1150.02 does not.
        return Math.Abs(OpeningBalance.Value + net - ClosingBalance.Value) <= tolerance;
    }
}

/// <summary>One parsed row: exactly one of debit/credit (or a naive signed amount) is set.</summary>
public sealed record ExtractedTransaction
{
    public DateOnly Date { get; init; }
    public string Description { get; init; } = "";
    /// <summary>
    /// If both Debit and Credit are set, SignedAmount nets them rather than rejecting the row.
    /// </summary>
    public decimal? Debit { get; init; }
    public decimal? Credit { get; init; }
    /// <summary>
    /// Running balance as printed on the row; BalanceReconciles does not use it.
    /// </summary>
    public decimal? Balance { get; init; }

    /// <summary>Optional category assigned during extraction (regex classifier on the CSV/XLSX fast-path).
    /// <c>null</c> is not a valid persisted value — the auto-pipeline falls back to the <c>unknown</c> row.</summary>
    public System.Guid? CategoryId { get; init; }
    /// <summary>Provenance signal paired with <see cref="CategoryId"/>.</summary>
    public TeldaRex.Domain.Enums.CategorySource CategorySource { get; init; }
        = TeldaRex.Domain.Enums.CategorySource.None;

    // Credit is money IN (+). Debit is money OUT (−). This sign convention is load-bearing for
    // AggregateBalanceService and PostingPipeline — do not change without updating both.
    public decimal SignedAmount => (Credit ?? 0m) - (Debit ?? 0m);
}
