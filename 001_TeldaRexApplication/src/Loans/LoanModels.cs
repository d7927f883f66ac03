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
    InterestMethod InterestMethod = InterestMethod.Constant,
    DayCount DayCount = DayCount.DaysPer365,
    RateResetMode DefaultResetMode = RateResetMode.ResetEmi,
    int EmiDecimals = 0,
    DateOnly? EmiStartDate = null,
    Guid? PropertyId = null,
    Guid? PayingAccountId = null,
    IReadOnlyList<BorrowerShare>? Shares = null,
    string? Notes = null);
