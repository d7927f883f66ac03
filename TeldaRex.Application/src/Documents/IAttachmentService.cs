/*
 * Contract for files attached to a household record, which is named by owner kind and owner id. It
 * covers attaching raw bytes with a file name, an optional content type and page count, listing a
 * record's attachments, and opening, uploading or removing one by attachment id.
 */
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Documents;

public interface IAttachmentService
{
    Task<AttachmentInfo> AttachAsync(Guid householdId, AttachmentOwner ownerKind, Guid ownerId,
        AttachmentKind kind, string fileName, byte[] bytes, string? contentType = null,
        int? pageCount = null, CancellationToken ct = default);

    Task<IReadOnlyList<AttachmentInfo>> ListAsync(Guid householdId, AttachmentOwner ownerKind, Guid ownerId,
        CancellationToken ct = default);

    Task<string> OpenAsync(Guid householdId, Guid attachmentId, CancellationToken ct = default);
    Task<bool> UploadAsync(Guid householdId, Guid attachmentId, CancellationToken ct = default);
    Task<bool> RemoveAsync(Guid householdId, Guid attachmentId, CancellationToken ct = default);
}
