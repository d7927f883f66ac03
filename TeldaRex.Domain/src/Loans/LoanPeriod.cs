/*
 * Immutable record for one loan period from From to To, carrying its phase, status, rate and
 * balance movements from Opening to Closing.
 */
using TeldaRex.Domain.Common;

namespace TeldaRex.Domain.Loans;

/// <param name="RatePercent">Percentage, e.g. 8.5m.</param>
public sealed record LoanPeriod(
    int Index,
    DateOnly From,
    DateOnly To,
    RepaymentPhase Phase,
    LoanEventStatus Status,
    decimal RatePercent,
    decimal Opening,
    decimal Disbursed,
    decimal Interest,
    decimal Payment,
    decimal Principal,
    decimal Prepaid,
    decimal Charges,
    decimal Adjustment,
    decimal Closing,
    decimal Emi,
    int MonthsRemaining,
    bool Shortfall)
{
    /// <summary>
    /// Computed on each access from To, so a period that spans a year boundary counts toward the
    /// year its end date falls in.
    /// </summary>
    public FinancialYear FinancialYear => FinancialYear.Of(To);
}
