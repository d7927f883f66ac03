namespace TeldaRex.Application.Loans;

/// <summary>The lifetime/FY-split income-tax view over active home loans.</summary>
public interface IHomeLoanTaxService
{
    /// <summary>
    /// Callers must handle the service being absent from DI. In that case the widget renders
    /// nothing.
    /// </summary>
    Task<HomeLoanTaxReport> GetAsync(Guid householdId, DateOnly today, CancellationToken ct = default);
}
