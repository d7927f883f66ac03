namespace TeldaRex.Application.Loans;

/// <summary>
/// The client-supplied terms of a loan offer (plus its name + lender). <see cref="Amount"/>
/// is the gross sanctioned facility; the processing fee / insurance are the offer's charges;
/// the optional charge percentages mirror the prepayment / foreclosure rates of a
/// <see cref="TeldaRex.Domain.Loans.Loan"/>.
/// </summary>
public sealed record OfferInput(
    string Name,
    string LenderName,
    decimal Amount,
    decimal AnnualRatePercent,
    int TenureMonths,
    TeldaRex.Domain.Enums.RateType RateType = TeldaRex.Domain.Enums.RateType.Fixed,
    TeldaRex.Domain.Loans.RepaymentPolicy Repayment = TeldaRex.Domain.Loans.RepaymentPolicy.FullEmi,
    string? Benchmark = null,
    decimal? SpreadPercent = null,
    decimal ProcessingFee = 0,
    decimal OtherFees = 0,
    decimal InsurancePremium = 0,
    bool InsuranceFinanced = false,
    bool InsuranceRecurring = false,
    decimal? PrepaymentChargePercent = null,
    decimal? ForeclosureChargePercent = null,
    Guid? PropertyId = null,
    string? Notes = null);
