namespace TeldaRex.Application.Loans;

/// <summary>The lifetime/FY-split income-tax view over active home loans (ADR-015 P5). Resolved from DI only when HomeLoan.Insurance's Tax seam is compiled in; otherwise the HomeLoanTaxSummaryWidget renders nothing.</summary>
public interface IHomeLoanTaxService
{
    /// <summary>
    /// Callers must handle the service being absent from DI. In that case the widget renders
    /// nothing.
    /// </summary>
    Task<HomeLoanTaxReport> GetAsync(Guid householdId, DateOnly today, CancellationToken ct = default);
}
