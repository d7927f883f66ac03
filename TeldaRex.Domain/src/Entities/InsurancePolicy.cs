using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// A life, health or motor policy: a promise with a date, not an asset to value.
/// Holds the policy number, cover, and the premium schedule.
/// </summary>
public class InsurancePolicy : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// The premium and contract sections below are filled by hand or from an uploaded document.
    /// </summary>
    public Guid HouseholdId { get; set; }

    /// <summary>The person the policy covers. Null when it covers several people via <see cref="InsuredNames"/>.</summary>
    public Guid? MemberId { get; set; }
    /// <summary>
    /// Optional, since a policy can be saved before its insurer is known.
    /// </summary>
    public Guid? InstitutionId { get; set; }

    public InsuranceCategory Category { get; set; }
    public required string PlanName { get; set; }
    public string? PolicyNumber { get; set; }
    /// <summary>
    /// Kept as printed on the document.
    /// </summary>
    public string? Uin { get; set; }

    /// <summary>
    /// Null when the cover is not known, which is not the same as zero cover.
    /// </summary>
    public decimal? SumAssured { get; set; }

    /// <summary>Other covered members, as written on the schedule.</summary>
    public List<string> InsuredNames { get; set; } = new();

    /// <summary>
    /// Free text as written on the document, not a link to a member.
    /// </summary>
    public string? Nominee { get; set; }

    // --- Premium ---

    public decimal PremiumAmount { get; set; }
    /// <summary>
    /// With NextPremiumDueDate, sets when premium reminders come due.
    /// </summary>
    public PremiumFrequency PremiumFrequency { get; set; }
    /// <summary>
    /// Null when no further premium is due, for example a single-premium policy or one already paid
    /// up.
    /// </summary>
    public DateOnly? NextPremiumDueDate { get; set; }

    /// <summary>How many years premiums are paid for, when shorter than the policy term.</summary>
    public int? PremiumPayingTermYears { get; set; }

    /// <summary>
    /// Days after the due date when a premium may still be paid; 30 unless the document says
    /// otherwise.
    /// </summary>
    public int GracePeriodDays { get; set; } = 30;

    // --- Life of the contract ---

    public DateOnly? StartDate { get; set; }
    /// <summary>
    /// May be stored alongside MaturityDate; nothing here keeps the two consistent.
    /// </summary>
    public int? PolicyTermYears { get; set; }
    /// <summary>
    /// Set for a policy that pays out on maturity; EndDate marks when cover stops.
    /// </summary>
    public DateOnly? MaturityDate { get; set; }
    public DateOnly? EndDate { get; set; }

    // --- Riders and payouts ---

    /// <summary>Rider names, as JSON.</summary>
    public string? RidersJson { get; set; }

    /// <summary>Survival-benefit schedule, as written on the document.</summary>
    public string? SurvivalBenefitsJson { get; set; }

    /// <summary>
    /// Stored as a separate value, not worked out from the dates.
    /// </summary>
    public PolicyStatus Status { get; set; }

    // --- Linking into the app ---

    /// <summary>Account the premium is debited from.</summary>
    public Guid? PayingAccountId { get; set; }

    /// <summary>
    /// ULIP or money-back policy whose value belongs on the linked account. Left null for a
    /// plain term or health cover, which is never an investment and must not pose as one.
    /// </summary>
    public Guid? LinkedAccountId { get; set; }

    // --- Document extraction ---

    public Guid? LinkedManualAssetId { get; set; }
    /// <summary>
    /// Score given by the document extractor; NeedsReview flags fields a person should check.
    /// </summary>
    public double? ExtractionConfidence { get; set; }
    public bool NeedsReview { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// Navigation properties are null unless loaded with the query.
    /// </summary>
    public Member? Member { get; set; }
    public Institution? Institution { get; set; }
    public Account? PayingAccount { get; set; }
    public Account? LinkedAccount { get; set; }
    public ManualAsset? LinkedManualAsset { get; set; }
    /// <summary>
    /// Starts as an empty list, so a policy with no uploads reads as empty rather than null.
    /// </summary>
    public List<PolicyDocument> Documents { get; set; } = new();
}
