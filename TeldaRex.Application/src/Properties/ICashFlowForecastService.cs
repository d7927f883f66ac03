namespace TeldaRex.Application.Properties;

/// <summary>
/// The month-keyed cash-flow sum — demands/expected-stage/instalment/property bills summed into one row per month, the house's outflow series that <c>Loans.ILoanService.RecordPrepaymentAsync</c>/<c>RecordRateChangeAsync</c>'s affordability check reads against. Resolved from DI only when the loan migration is present.
/// </summary>
public interface ICashFlowForecastService
{
    /// <summary>
    /// Returns one row per month starting from today, with 12 months by default.
    /// </summary>
    Task<IReadOnlyList<ForecastMonth>> MonthsAsync(Guid householdId, DateOnly today, int months = 12, CancellationToken ct = default);
}
