namespace TeldaRex.Application.Ingestion.Equity;

/// <summary>What an equity import did, for the review's after-state.</summary>
public sealed record EquityCommitReport(
    int Inserted,
    int DuplicatesSkipped,
    int SecuritiesCreated)
{
    /// <summary>
    /// Securities created are not counted; they describe new instruments, not imported rows.
    /// </summary>
    public int Total => Inserted + DuplicatesSkipped;
}
