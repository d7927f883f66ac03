using TeldaRex.Application.Insurance;
using TeldaRex.Domain.Entities;

namespace TeldaRex.Application.Documents;

public sealed partial class AttachmentService
{
    /// <summary>
    /// The view of one stored attachment: where its bytes are is read from the device (the file
    /// under <paramref name="extension"/>) and the cloud record.
    /// </summary>
    private AttachmentInfo Describe(Attachment row, string extension)
    {
        var where = (File.Exists(location.PathFor(row.FileSha256, extension)), row.CloudBlobName is not null) switch
        {
            (true, true) => DocumentPlace.Both,
            (true, false) => DocumentPlace.Device,
            (false, true) => DocumentPlace.Cloud,
            _ => DocumentPlace.Missing,
        };
        return new AttachmentInfo(row.Id, row.OwnerKind, row.OwnerId, row.Kind, row.FileName, row.SizeBytes,
            row.ContentType ?? "application/octet-stream", row.PageCount, row.CloudUploadedUtc, where, row.CreatedUtc);
    }
}
