namespace TeldaRex.Application.Ingestion.Batch;

/// <summary>
/// Identifies one account across a batch — the institution code plus the
/// last four digits of the account number. A statement without a usable
/// number is keyed by its own file so it never merges with another.
/// </summary>
public readonly record struct StatementAccountKey(string Institution, string Number)
{
    public static StatementAccountKey From(string? institutionCode, string? accountNumber, string fileName)
    {
        // Trimmed and upper-cased so "hdfc " and "HDFC" land in the same account.
        var institution = (institutionCode ?? "").Trim().ToUpperInvariant();
        var digits = new string((accountNumber ?? "").Where(char.IsDigit).ToArray());
        // Fewer than four digits, including a null or empty number, keys by file name, so such a
        // statement always forms its own group.
        return digits.Length < 4
            ? new StatementAccountKey(institution, "file:" + fileName)
            : new StatementAccountKey(institution, digits[^4..]);
    }

    /// <summary>
    /// Ordinal prefix test matches the "file:" marker written by From.
    /// </summary>
    public bool HasNumber => !Number.StartsWith("file:", StringComparison.Ordinal);
}
