/*
 * Tracks one uploaded statement file, identified by the SHA-256 of its content, from Detected
 * onward. It keeps the institution, the account and period once known, how the data was extracted,
 * the raw extraction as JSON, and any error text.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

public class StatementImport : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    public required string SourceFileName { get; set; }
    public required string FileSha256 { get; set; }
    public string? InstitutionCode { get; set; }
    public Guid? AccountId { get; set; }
    public DateOnly? PeriodStart { get; set; }
    public DateOnly? PeriodEnd { get; set; }
    public ImportStatus Status { get; set; } = ImportStatus.Detected;
    public ExtractionMethod Method { get; set; } = ExtractionMethod.Unknown;
    public string? RawExtractionJson { get; set; }
    public string? UnlockPattern { get; set; } // e.g. "{pan}"
    public string? Error { get; set; }

    public Account? Account { get; set; }
}
