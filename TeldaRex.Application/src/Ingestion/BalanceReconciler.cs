namespace TeldaRex.Application.Ingestion;

/// <summary>
/// Picks the sign of an extracted amount from the running balance the statement prints beside it.
/// </summary>
/// <remarks>
/// Bank statements give every figure twice: the transaction amount and the balance after it. This
/// class uses that as a check on each row, because a money-in column and a money-out column that both
/// parse cleanly are indistinguishable to anything that only looks at one number at a time.
/// </remarks>
public static class BalanceReconciler
{
    // Rounding allowed between the printed balance and the row amount.
    private const decimal Tolerance = 0.01m;

    /// <summary>
    /// Returns a copy of <paramref name="statement"/> whose transactions carry the sign the balance
    /// supports, with a warning for each one that cannot be settled either way.
    /// </summary>
    public static ExtractedStatement Reconcile(ExtractedStatement statement)
    {
        if (statement.Transactions.Count == 0)
        {
            return statement;
        }

        var corrected = new List<ExtractedTransaction>(statement.Transactions.Count);
        var warnings = new List<string>(statement.Warnings);
        var fixedRows = 0;
        var previous = statement.OpeningBalance;

        foreach (var row in statement.Transactions)
        {
            // Without both a printed balance and a known previous balance there is nothing to
            // check against, so the row is passed through unchanged. The running balance is
            // carried forward by the row amount when it is not printed.
            if (row.Balance is not { } balance || previous is not { } before)
            {
                // No anchor at the start of this stretch of the statement. Carry on from the
                // printed balance when there is one, otherwise let the next correct row re-anchor.
                previous = row.Balance ?? (previous is { } b ? b + row.SignedAmount : null);
                corrected.Add(row);
                continue;
            }

            // Example: a balance going from 1,000.00 to 950.00 gives a movement of -50.00, so a
            // row extracted as +50.00 gets its side corrected, while a row of +30.00 only produces
            // a warning.
            var movement = balance - before;

            // Compared against the figure as it was extracted, before anything below rewrites it.
            var mismatch = movement - row.SignedAmount;

            if (Math.Abs(mismatch) <= Tolerance)
            {
                corrected.Add(row);
            }
            else if (Math.Abs(Math.Abs(movement) - Math.Abs(row.SignedAmount)) <= Tolerance
                     && row.SignedAmount != 0m)
            {
                // Right magnitude, wrong side of the ledger: a money-in row read out the money-out
                // column. The balance is the stronger evidence and it never invents a figure.
                var magnitude = Math.Abs(movement);
                corrected.Add(movement < 0
                    ? row with { Debit = magnitude, Credit = null }
                    : row with { Debit = null, Credit = magnitude });

                fixedRows++;
                warnings.Add(
                    $"'{Describe(row)}' was extracted as {(row.SignedAmount > 0 ? "money in" : "money out")} " +
                    $"but the balance moved {(movement < 0 ? "down" : "up")} by {Math.Abs(movement):N2}; " +
                    "corrected to match the printed balance.");
            }
            else
            {
                // Amount and movement disagree in magnitude too. Keep the extracted row, but say so.
                warnings.Add(
                    $"'{Describe(row)}' does not reconcile: the balance moved by {movement:N2} but the " +
                    $"row shows {row.SignedAmount:N2}. Check this row before committing.");

                corrected.Add(row);
            }

            // The next row is checked against the printed balance rather than the running
            // computation, so one bad row does not throw every later row out.
            previous = row.Balance;
        }

        // Returning the original instance when nothing changed lets callers detect a clean
        // statement with a reference comparison.
        if (fixedRows == 0 && warnings.Count == statement.Warnings.Count)
        {
            return statement;
        }

        if (fixedRows > 0)
        {
            warnings.Add($"{fixedRows} row(s) had their debit/credit side corrected from the balance column.");
        }

        return statement with { Transactions = corrected, Warnings = warnings };
    }

    private static string Describe(ExtractedTransaction row)
    {
        var text = row.Description.Trim();
        if (text.Length == 0)
        {
            return row.Date.ToString("yyyy-MM-dd");
        }

        // Descriptions are cut at 40 characters so a warning stays one readable line.
        return text.Length <= 40 ? text : text[..40] + "…";
    }
}
