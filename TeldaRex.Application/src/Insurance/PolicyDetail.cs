/*
 * Holds one policy's full detail as an immutable record: a summary, mostly optional fields, each
 * linked account or asset as an id paired with its name, and its documents.
 */
namespace TeldaRex.Application.Insurance;

/// <summary>
/// Riders and survival benefits stay as raw JSON strings; nothing here parses them.
/// </summary>
public sealed record PolicyDetail(
    PolicySummary Summary,
    Guid? InstitutionId,
    Guid? MemberId,
    string? Uin,
    IReadOnlyList<string> InsuredNames,
    string? Nominee,
    int? PremiumPayingTermYears,
    DateOnly? StartDate,
    int? PolicyTermYears,
    string? RidersJson,
    string? SurvivalBenefitsJson,
    Guid? PayingAccountId,
    string? PayingAccountName,
    Guid? LinkedAccountId,
    string? LinkedAccountName,
    Guid? LinkedManualAssetId,
    string? LinkedManualAssetName,
    decimal? CashValue,
    double? ExtractionConfidence,
    string? Notes,
    IReadOnlyList<PolicyDocumentInfo> Documents);
