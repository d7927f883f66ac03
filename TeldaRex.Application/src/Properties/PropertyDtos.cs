using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Properties;

/// <summary>Create/update payload for a member's ownership share.</summary>
public sealed record OwnershipShare(Guid MemberId, decimal Percent);

/// <summary>Create/update payload for a property master.</summary>
public sealed record PropertyInput(
    string Name,
    PropertyType Type,
    PropertyStatus Status,
    decimal AgreementValue,
    string? AddressLine = null,
    string? City = null,
    string? State = null,
    string? PinCode = null,
    string? Builder = null,
    string? ProjectName = null,
    string? UnitNumber = null,
    string? ReraNumber = null,
    decimal? CarpetAreaSqFt = null,
    decimal? BuiltUpAreaSqFt = null,
    DateOnly? BookingDate = null,
    DateOnly? AgreementDate = null,
    DateOnly? RegistrationDate = null,
    DateOnly? ExpectedPossessionDate = null,
    DateOnly? ActualPossessionDate = null,
    decimal? RequiredOwnContributionPercent = null,
    IReadOnlyList<OwnershipShare>? Shares = null,
    string? Notes = null);

/// <summary>Create/update payload for a payment milestone.</summary>
public sealed record MilestoneInput(int Order, string Name, decimal? Percent, decimal? Amount, bool GstApplicable, DateOnly? ExpectedDate);
