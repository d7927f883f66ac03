/*
 * Describes a real-estate holding, with location, project, areas, key dates and agreement value,
 * and ties it through ManualAssetId to the ManualAsset that holds its valuation ledger, along with
 * the loans raised against it.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>A real-estate held-asset record; wraps a ManualAsset for its valuation ledger.</summary>
public class Property : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public Guid ManualAssetId { get; set; }
    public required string Name { get; set; }
    public PropertyType Type { get; set; }
    public PropertyStatus Status { get; set; }
    public string? AddressLine { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PinCode { get; set; }
    public string? Builder { get; set; }
    public string? ProjectName { get; set; }
    public string? UnitNumber { get; set; }
    public string? ReraNumber { get; set; }
    public decimal? CarpetAreaSqFt { get; set; }
    public decimal? BuiltUpAreaSqFt { get; set; }
    public DateOnly? BookingDate { get; set; }
    public DateOnly? AgreementDate { get; set; }
    public DateOnly? RegistrationDate { get; set; }
    public DateOnly? ExpectedPossessionDate { get; set; }
    public DateOnly? ActualPossessionDate { get; set; }
    /// <summary>
    /// Not nullable, unlike the area and date fields, so an unset value reads as 0.
    /// </summary>
    public decimal AgreementValue { get; set; }
    public decimal? RequiredOwnContributionPercent { get; set; }
    /// <summary>
    /// Ownership split kept as JSON text; nothing in this class parses it.
    /// </summary>
    public string? OwnershipSharesJson { get; set; }
    public string? Notes { get; set; }
    public ManualAsset? ManualAsset { get; set; }
    /// <summary>
    /// Starts empty rather than null, so loans can be added or iterated without a check.
    /// </summary>
    public List<Loan> Loans { get; set; } = [];
}
