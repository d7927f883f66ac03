using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

/// <summary>
/// Shape of the policy form. <c>MemberId</c> and <c>PayingAccountId</c> may be null.
/// </summary>
public sealed record PolicyInput(
    InsuranceCategory Category,
    string PlanName,
    Guid? InstitutionId,
    string InsurerName,
    Guid? MemberId,
    string? PolicyNumber,
    string? Uin,
    decimal? SumAssured,
    IReadOnlyList<string>? InsuredNames,
    string? Nominee,
    decimal PremiumAmount,
    PremiumFrequency PremiumFrequency,
    DateOnly? NextPremiumDueDate,
    int? GracePeriodDays,
    int? PremiumPayingTermYears,
    DateOnly? StartDate,
    int? PolicyTermYears,
    DateOnly? MaturityDate,
    DateOnly? EndDate,
    string RidersJson,
    string SurvivalBenefitsJson,
    PolicyStatus Status,
    Guid? PayingAccountId,
    string? Notes,
    double? ExtractionConfidence = null,
    bool NeedsReview = false);
