/*
 * Records one uploaded document or image for a household, pointing at whatever owns it through an
 * owner kind plus owner id pair, with a content hash, size and optional cloud-storage location.
 */
using TeldaRex.Domain.Common;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Domain.Entities;

/// <summary>Any document or image a member uploads; source of the vault page.</summary>
public class Attachment : BaseEntity, IHouseholdOwned
{
    public Guid HouseholdId { get; set; }
    /// <summary>
    /// OwnerKind says which kind of record OwnerId refers to; the two are only meaningful together.
    /// </summary>
    public AttachmentOwner OwnerKind { get; set; }
    public Guid OwnerId { get; set; }
    public AttachmentKind Kind { get; set; }
    public required string FileName { get; set; }
    public required string FileSha256 { get; set; }
    public long SizeBytes { get; set; }
    public string? ContentType { get; set; }
    public int? PageCount { get; set; }
    public string? CloudBlobName { get; set; }
    public DateTimeOffset? CloudUploadedUtc { get; set; }
    public string? Notes { get; set; }
}
