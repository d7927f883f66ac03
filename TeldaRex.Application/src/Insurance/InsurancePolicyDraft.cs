/*
 * Holds a partly filled insurance policy as init-only properties, with nullable scalars so any
 * field can stay unknown, plus lists of riders, survival benefits and warnings and a table of
 * per-field confidence scores. IsEmpty judges emptiness from five key fields, and Manual builds a
 * draft tagged with the Manual source.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Insurance;

public sealed record RiderDraft(string? Name, decimal? SumAssured);

public sealed record SurvivalBenefitDraft(DateOnly Date, decimal? Amount);

public sealed record InsurancePolicyDraft
{
    public InsuranceCategory? Category { get; init; }
    public string? InsurerName { get; init; }
    public string? PlanName { get; init; }
    public string? PolicyNumber { get; init; }
    public string? Uin { get; init; }
    public string? PolicyholderName { get; init; }
    public List<string> InsuredNames { get; init; } = new();
    public string? Nominee { get; init; }

    public decimal? SumAssured { get; init; }
    public decimal? PremiumAmount { get; init; }
    public PremiumFrequency? PremiumFrequency { get; init; }
    public DateOnly? NextPremiumDueDate { get; init; }
    public int? GracePeriodDays { get; init; }
    public int? PremiumPayingTermYears { get; init; }

    public DateOnly? StartDate { get; init; }
    public int? PolicyTermYears { get; init; }
    public DateOnly? MaturityDate { get; init; }
    public DateOnly? EndDate { get; init; }

    public List<RiderDraft> Riders { get; init; } = new();
    public List<SurvivalBenefitDraft> SurvivalBenefits { get; init; } = new();

    /// <summary>
    /// Keys match case-insensitively, so "SumAssured" and "sumassured" address the same entry.
    /// </summary>
    public Dictionary<string, double> FieldConfidences { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public double? OverallConfidence { get; init; }

    public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// Drafts built without setting Source also report "Manual".
    /// </summary>
    public string Source { get; init; } = "Manual";

    /// <summary>
    /// True only when all five fields are null; category, dates, names, riders and other fields are
    /// not checked.
    /// </summary>
    public bool IsEmpty =>
        PlanName == null
        && PolicyNumber == null
        && PremiumAmount is null
        && SumAssured is null
        && InsurerName == null;

    /// <summary>
    /// Calling with no arguments yields an empty warning list.
    /// </summary>
    public static InsurancePolicyDraft Manual(params string[] warnings) =>
        new() { Source = "Manual", Warnings = warnings.ToList() };
}
