using TeldaRex.Domain.Enums;
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// A borrower share as entered by the user — a household-member id and a percentage.
public sealed record BorrowerShare(Guid MemberId, decimal Percent);

/// Everything needed to add a loan.
public sealed record LoanInput(
    string Name,
    LoanKind Kind,
    string? LenderName,
    string? MaskedAccountNumber,
    decimal SanctionedAmount,
    int TenureMonths,
    decimal AnnualRatePercent,
    RateType RateType,
    DateOnly StartDate,
    int PaymentDay,
    DisbursementPolicy Disbursement,
    RepaymentPolicy Repayment,
    InterestMethod InterestMethod = InterestMethod.DailyReducing,
    DayCount DayCount = DayCount.Actual365,
    RateResetMode DefaultResetMode = RateResetMode.KeepTenureAdjustEmi,
    int EmiDecimals = 0,
    DateOnly? EmiStartDate = null,
    Guid? PropertyId = null,
    Guid? PayingAccountId = null,
    IReadOnlyList<BorrowerShare>? Shares = null,
    string? Notes = null);
