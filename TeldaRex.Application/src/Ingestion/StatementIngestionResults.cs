using TeldaRex.Application.Ingestion.Equity;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Ingestion;

/// <summary>Outcome of trying to open possibly encrypted content.</summary>
public sealed record UnlockResult(
    UnlockOutcome Outcome,
    byte[] Content,
    string Pattern,
    string? Password = null)
{
    /// <summary>
    /// Listing the two failing outcomes rather than the successful ones means any other
    /// UnlockOutcome value, including one added later, counts as success and lets Content be used.
    /// </summary>
    public bool Succeeded => Outcome is not (UnlockOutcome.NeedsPassword
        or UnlockOutcome.Failed);
}

/// <summary>Everything candidate passwords are derived from.</summary>
public sealed record PasswordInput(
    IReadOnlyList<string> Names,
    DateOnly? DateOfBirth,
    BankProfile Bank,
    StatementKind Kind,
    string? AccountNumber = null,
    string? CustomerId = null,
    string? CardLast4 = null);

/// <summary>One concrete password candidate and its transliteration pattern.</summary>
public readonly record struct PasswordCandidate(string Password, string Pattern);

/// <summary>Result of running the import pipeline up to (not including) commit.</summary>
public sealed record IngestionResult(
    IngestionStatus Status,
    Guid? StatementImportId,
    ExtractedStatement? Extracted,
    string? Message,
    // Set when the file is an equity portfolio statement —
    // it takes the portfolio path instead of the bank-statement path.
    ExtractedPortfolioStatement? Portfolio = null)
{
    /// <summary>
    /// A non-null Portfolio alone marks the equity path; Extracted is not consulted.
    /// </summary>
    public bool IsEquity => Portfolio is not null;
}

/// <summary>Outcome of a multi-statement (combined) import.</summary>
public sealed record SplitIngestionResult(
    IngestionStatus Status,
    Guid? ImportId,
    IReadOnlyList<ExtractedStatement> Statements,
    string? Message);

public sealed record CommitReport(int Inserted, int DuplicatesSkipped, int BeforeCutoff = 0)
{
    /// <summary>
    /// BeforeCutoff is left out, so Total covers only rows that reached the duplicate check: 10
    /// inserted, 3 duplicates and 2 before the cutoff give 13, not 15.
    /// </summary>
    public int Total => Inserted + DuplicatesSkipped;
}
