using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Enums;


namespace TeldaRex.Application.Documents;

/// <summary>
/// Describes a stored attachment.
/// </summary>
public sealed record AttachmentInfo(
    Guid Id, AttachmentOwner OwnerKind, Guid OwnerId,
    AttachmentKind Kind, string FileName, long SizeBytes,
    string ContentType, int? PageCount, DateTimeOffset? CloudUploadedUtc,
    DocumentPlace Where, DateTimeOffset CreatedUtc);
