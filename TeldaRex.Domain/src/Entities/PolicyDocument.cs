using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>
/// A PDF a family has uploaded, identified by its sha256 within the household.
/// </summary>
public class PolicyDocument : BaseEntity, IHouseholdOwned
{
    /// <summary>
    /// A file is recognised by its hash within one household, not across households.
    /// </summary>
    public Guid HouseholdId { get; set; }

    /// <summary>Null until the document is filed against a policy; an unfiled upload is allowed.</summary>
    public Guid? PolicyId { get; set; }

    public required string FileName { get; set; }
    public required string FileSha256 { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// Counted when the file is read; the page rows below are numbered from 1 up to this.
    /// </summary>
    public int PageCount { get; set; }
    public string? CloudBlobName { get; set; }
    public DateTimeOffset? CloudUploadedUtc { get; set; }

    /// <summary>
    /// Tracks extraction; Error holds the message when it fails.
    /// </summary>
    public DocumentExtractionStatus Status { get; set; }

    /// <summary>Which extractor produced the fields.</summary>
    public string? ExtractionSource { get; set; }
    /// <summary>
    /// Copied to the policy as its extraction confidence when fields are mapped.
    /// </summary>
    public double? ExtractionConfidence { get; set; }

    /// <summary>The extractor's untouched JSON, kept so a bad mapping can be replayed.</summary>
    public string? RawExtractionJson { get; set; }

    /// <summary>
    /// Held for opening a password-protected PDF.
    /// </summary>
    public string? UnlockPattern { get; set; }
    public string? Error { get; set; }

    public InsurancePolicy? Policy { get; set; }
}
