using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using TeldaRex.Application.Common;
using TeldaRex.Application.Sync;
using TeldaRex.Domain.Entities;
using TeldaRex.Domain.Enums;

namespace TeldaRex.Application.Documents;

/// <summary>
/// Attach files to anything, 100% offline. Files live in the local
/// vault folder; the database holds the metadata. When the cloud is signed in,
/// each attachment is also pushed so it syncs across
/// machines and restores from the cloud copy.
/// </summary>
public sealed partial class AttachmentService : IAttachmentService
{
    private readonly ITeldaRexDbContext db;
    private readonly DocumentLocation location;
    private readonly ICloudSyncStore cloud;
    private readonly TimeProvider clock;

    public AttachmentService(ITeldaRexDbContext db, DocumentLocation location,
                             ICloudSyncStore cloud, TimeProvider clock)
    {
        this.db = db;
        this.location = location;
        this.cloud = cloud;
        this.clock = clock;
    }

    public async Task<AttachmentInfo> AttachAsync(Guid householdId, AttachmentOwner ownerKind, Guid ownerId,
        AttachmentKind kind, string fileName, byte[] bytes, string? contentType = null, int? pageCount = null,
        CancellationToken ct = default)
    {
        // Empty files are refused before hashing, so no zero-length file is ever stored.
        if (bytes.Length == 0) throw new ArgumentException("The file is empty.", nameof(bytes));
        // Lowercase hex of the SHA-256 names the file on disk and in the cloud, and is the
        // duplicate key.
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var extension = Path.GetExtension(fileName);

        // Same bytes, same owner → the existing attachment is the answer; don't duplicate.
        var existing = await db.Attachments.FirstOrDefaultAsync(
            a => a.HouseholdId == householdId && a.OwnerKind == ownerKind && a.OwnerId == ownerId && a.FileSha256 == sha, ct);
        // The extension passed in comes from the new name, which may differ from the stored row's
        // name.
        if (existing is not null) return Describe(existing, extension);

        Directory.CreateDirectory(location.DirectoryPath);
        var localPath = location.PathFor(sha, extension);
        // Files are keyed by hash, so identical bytes attached to another record reuse the file
        // already on disk.
        if (!File.Exists(localPath)) await File.WriteAllBytesAsync(localPath, bytes, ct);

        var row = new Attachment
        {
            HouseholdId = householdId,
            OwnerKind = ownerKind,
            OwnerId = ownerId,
            Kind = kind,
            FileName = Path.GetFileName(fileName),
            FileSha256 = sha,
            SizeBytes = bytes.LongLength,
            ContentType = contentType,
            PageCount = pageCount,
        };
        db.Attachments.Add(row);
        await db.SaveChangesAsync(ct);

        // Runs after the save so the row exists locally even when the upload fails; its own save
        // records the blob name.
        await TryUploadAsync(row, ct);
        return Describe(row, extension);
    }

    public async Task<IReadOnlyList<AttachmentInfo>> ListAsync(Guid householdId, AttachmentOwner ownerKind, Guid ownerId,
        CancellationToken ct = default)
    {
        var rows = await db.Attachments
            .Where(a => a.HouseholdId == householdId && a.OwnerKind == ownerKind && a.OwnerId == ownerId)
            .ToListAsync(ct);

        // Ordered in memory after loading, on CreatedUtc, newest first.
        return rows.OrderByDescending(a => a.CreatedUtc)
            .Select(a => Describe(a, Path.GetExtension(a.FileName)))
            .ToList();
    }

    /// <summary>
    /// Returns a local path for the attachment, restoring it from the cloud copy when this machine
    /// doesn't have the file (multi-machine: the second computer never saw the original file).
    /// </summary>
    public async Task<string> OpenAsync(Guid householdId, Guid attachmentId, CancellationToken ct = default)
    {
        var row = await FindAsync(householdId, attachmentId, ct);
        var localPath = location.PathFor(row.FileSha256, Path.GetExtension(row.FileName));
        if (File.Exists(localPath)) return localPath;

        // Restores only when an upload once recorded a blob name; local-only rows fall through to
        // the exception even if the cloud is reachable.
        if (row.CloudBlobName is not null && await cloud.IsAvailableAsync(ct))
        {
            Directory.CreateDirectory(location.DirectoryPath);
            // The hash-based name means the download lands where later OpenAsync calls look first.
            await cloud.DownloadAsync(row.CloudBlobName, localPath, ct);
            return localPath;
        }

        throw new InvalidOperationException(
            "This file is not on this device and the cloud copy is not reachable.");
    }

    /// <summary>
    /// Pushes a previously-local-only attachment to the cloud once sync is connected.
    /// Returns whether it succeeded (false when sync still isn't signed in or the file is gone).
    /// </summary>
    public async Task<bool> UploadAsync(Guid householdId, Guid attachmentId, CancellationToken ct = default)
    {
        var row = await FindAsync(householdId, attachmentId, ct);
        await TryUploadAsync(row, ct);
        // True once the row holds a blob name, including when it was uploaded earlier.
        return row.CloudBlobName is not null;
    }

    public async Task<bool> RemoveAsync(Guid householdId, Guid attachmentId, CancellationToken ct = default)
    {
        var row = await db.Attachments.FirstOrDefaultAsync(a => a.HouseholdId == householdId && a.Id == attachmentId, ct);
        if (row is null) return false;

        db.Attachments.Remove(row);
        await db.SaveChangesAsync(ct);

        // Only delete the file when nothing else (another attachment, or an extracted policy PDF)
        // shares the same bytes.
        var stillUsed = await db.Attachments.AnyAsync(a => a.FileSha256 == row.FileSha256, ct)
            || await db.PolicyDocuments.AnyAsync(d => d.FileSha256 == row.FileSha256, ct);
        if (!stillUsed)
        {
            // The path uses this row's file-name extension, so rows sharing a hash under another
            // extension point at a different file.
            try { File.Delete(location.PathFor(row.FileSha256, Path.GetExtension(row.FileName))); }
            catch { /* file may already be gone; metadata is removed either way */ }
        }

        return true;
    }

    /// <summary>Best-effort cloud upload: a failure (offline, cloud not configured) is fine —
    /// the file is already safely local and can be pushed later.</summary>
    private async Task TryUploadAsync(Attachment row, CancellationToken ct)
    {
        try
        {
            if (!await cloud.IsAvailableAsync(ct)) return;
            var extension = Path.GetExtension(row.FileName);
            var localPath = location.PathFor(row.FileSha256, extension);
            if (!File.Exists(localPath)) return;
            var blob = DocumentLocation.BlobNameFor(row.FileSha256, extension);
            await cloud.UploadAsync(blob, localPath, ct);
            // Set only after the upload call returns, so a failed upload never marks the row as
            // synced.
            row.CloudBlobName = blob;
            row.CloudUploadedUtc = clock.GetUtcNow();
            await db.SaveChangesAsync(ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Scoped to the household, so an id from another household reports not found.
    /// </summary>
    private async Task<Attachment> FindAsync(Guid householdId, Guid id, CancellationToken ct)
        => await db.Attachments.FirstOrDefaultAsync(a => a.HouseholdId == householdId && a.Id == id, ct)
           ?? throw new InvalidOperationException("Attachment not found.");
}
