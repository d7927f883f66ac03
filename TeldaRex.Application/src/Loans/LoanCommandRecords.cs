/*
 * Immutable records that carry inputs into loan commands and a disbursement result back out; every
 * LoanTermsInput field has a default, so a caller can set only the terms it captures or corrects.
 */
using TeldaRex.Domain.Loans;

namespace TeldaRex.Application.Loans;

/// <summary>Loan term capture/correction input.</summary>
public sealed record LoanTermsInput(
    string? Benchmark = null, decimal? SpreadPercent = null, int? ResetFrequencyMonths = null,
    decimal? ConversionFee = null, decimal? PrepaymentChargePercent = null,
    decimal? ForeclosureChargePercent = null, decimal? MinimumPartPrepayment = null,
    int? MaxPrepaymentsPerYear = null, int? LockInMonths = null, string? PreEmiTerms = null,
    int? MoratoriumMonths = null, Guid? InsurancePolicyId = null, decimal? InsurancePremium = null,
    bool InsurancePremiumFinanced = false, decimal? PenalInterestPercent = null,
    string? DocumentsHeldByLender = null, string? LienDetails = null, string? Notes = null);

/// <summary>
/// Status defaults to LoanEventStatus.Actual unless the caller passes another value.
/// </summary>
public sealed record DisbursementInput(
    DateOnly Date, decimal Amount, Guid? DemandId = null, bool ToBorrower = false,
    string? Note = null, LoanEventStatus Status = LoanEventStatus.Actual);

/// <summary>
/// Warning is nullable, so callers must handle a result that carries none.
/// </summary>
public sealed record DisbursementResult(Guid EventId, string? Warning);

/// <summary>
/// Charges defaults to zero, so a prepayment built without charges carries none.
/// </summary>
public sealed record PrepaymentInput(
    DateOnly Date, decimal Amount, PrepaymentMode Mode, decimal Charges = 0m, string? Note = null);
