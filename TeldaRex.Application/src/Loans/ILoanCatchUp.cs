namespace TeldaRex.Application.Loans;

/// <summary>
/// The app-start loop's scan over already-Paid
/// EMI bills that have no <see cref="TeldaRex.Domain.Entities.LoanEventRow"/>
/// yet — the scenario "app was closed while the month end passed".
/// Re-driving settlement with today as the effective date re-projects and
/// settles it through the same exactly-once guards every other caller uses.
/// A seam no-op when the bills port has no EMI bills: nothing to catch up.
/// Resolved from DI only when the loan migration is present.
/// </summary>
public interface ILoanCatchUp
{
    /// <summary>
    /// Safe to run on every app start because settlement goes through the same exactly-once guards
    /// as other callers.
    /// </summary>
    Task RunAsync(Guid householdId, DateOnly today, CancellationToken ct = default);
}
