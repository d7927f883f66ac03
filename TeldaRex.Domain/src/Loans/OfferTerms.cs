namespace TeldaRex.Domain.Loans;

/// <summary>
/// An offered loan taken up: the specification plus the upfront deductions, the insurance treatment, and any
/// scheduled releases.
/// </summary>
public sealed record OfferTerms(
    LoanSpec Spec,
    decimal UpfrontFees,
    decimal InsurancePremium,
    bool InsuranceFinanced,
    bool InsuranceRecurring,
    IReadOnlyList<PlannedRelease>? Releases);

/// <summary>A planned disbursement of <paramref name="Amount"/> on <paramref name="Date"/>.</summary>
public sealed record PlannedRelease(DateOnly Date, decimal Amount, string? Label = null);
