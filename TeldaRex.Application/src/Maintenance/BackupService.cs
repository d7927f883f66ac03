using TeldaRex.Application.Sync;

namespace TeldaRex.Application.Maintenance;

/// <summary>
/// Backups across where they are *kept* — this device and the cloud — beneath
/// the one screen: the same Create a Backup / Restore a Backup / Delete a Backup
/// the program has always had, now finding its files in either place.
/// </summary>
/// <remarks>
/// It wraps <see cref="IDatabaseMaintenanceService"/> rather than replacing it,
/// because the device half — writing the file, restoring it, pruning — is
/// already correct and safety-copies before every restore, and the cloud is
/// *added* to that, not a new way of doing it.
/// <para>The cloud is optional, and a backup never fails because it is
/// unavailable: with no connection, every call here quietly stays where it
/// was, on the device.</para>
/// </remarks>
public sealed class BackupService : IBackupService
{
    private readonly IDatabaseMaintenanceService _maintenance;
    private readonly ICloudSyncStore _store;

    /// <summary>
    /// The newest backups the cloud keeps at once. More than one — a single one
    /// is the silent failure this whole chapter exists to stop — but not unbounded
    /// cloud storage either; the oldest are cleaned up first, and only ever
    /// *cloud* copies, never the ones on this device.
    /// </summary>
    private const int CloudBackupsKept = 12;

    public BackupService(IDatabaseMaintenanceService maintenance, ICloudSyncStore store)
    {
        _maintenance = maintenance;
        _store = store;
    }

    public string BackupDirectory => _maintenance.BackupDirectory;

    public Task<bool> IsCloudAvailableAsync(CancellationToken ct = default) => _store.IsAvailableAsync(ct);

    public async Task<IReadOnlyList<BackupEntry>> ListAsync(CancellationToken ct = default)
    {
        // Keyed by file name ignoring case, so a device file and its blob merge into one entry.
        var byName = new Dictionary<string, BackupEntry>(StringComparer.OrdinalIgnoreCase);

        // This device first — the local half is always there.
        foreach (var backup in await _maintenance.ListBackupsAsync(ct))
        {
            // Device metadata is entered first, and a cloud match later keeps it, changing only
            // the place to Both.
            byName[backup.FileName] = new BackupEntry(backup.FileName, backup.CreatedUtc, backup.Trigger, backup.SizeBytes, BackupPlace.Device);
        }

        // Then the cloud; a blob already found on this device becomes both.
        foreach (var blob in await CloudBackupsAsync(ct))
        {
            // Blobs under the prefix that do not give a file name are skipped.
            if (!BackupFileName.TryFileNameFromBlob(blob.Name, out var fileName))
            {
                continue;
            }

            byName[fileName] = byName.TryGetValue(fileName, out var local)
                ? local with { Where = BackupPlace.Both }
                : new BackupEntry(fileName, CreatedOf(fileName, blob), TriggerOf(fileName), blob.Info.Size, BackupPlace.Cloud);
        }

        return [.. byName.Values.OrderByDescending(e => e.CreatedUtc)];
    }

    public async Task<BackupEntry> BackupAsync(BackupTrigger trigger = BackupTrigger.Manual, CancellationToken ct = default)
    {
        // The device backup must succeed; only the upload that follows is allowed to fail quietly.
        var done = await _maintenance.BackupAsync(trigger, ct);
        var entry = new BackupEntry(done.FileName, done.CreatedUtc, done.Trigger, done.SizeBytes, BackupPlace.Device);

        // A backup the user asks for, or one taken because something destructive is about
        // to happen, is worth keeping off the device.
        return WorthKeepingOffDevice(trigger) ? await TryUploadAsync(entry, ct) : entry;
    }

    public async Task<BackupEntry> UploadAsync(BackupEntry entry, CancellationToken ct = default)
    {
        // Already in the cloud, so there is no second upload and no prune.
        if (entry.InCloud)
        {
            return entry;
        }

        if (!entry.OnDevice)
        {
            throw new InvalidOperationException("That backup isn't on this device to upload.");
        }

        // Every upload is followed by pruning, so the cloud holds at most the 12 newest.
        await _store.UploadAsync(BackupFileName.ToBlobName(entry.FileName), _maintenance.PathFor(entry.FileName), ct);
        await PruneCloudAsync(ct);
        return entry with { Where = BackupPlace.Both };
    }

    public async Task<BackupEntry> RestoreAsync(BackupEntry entry, CancellationToken ct = default)
    {
        var localPath = _maintenance.PathFor(entry.FileName);

        if (!entry.OnDevice)
        {
            // A cloud-only backup comes down first; the local restore's own safety
            // backup then takes a copy of the database we're *about* to replace.
            await _store.DownloadAsync(BackupFileName.ToBlobName(entry.FileName), localPath, ct);
        }

        var done = await _maintenance.RestoreAsync(new DatabaseBackup(localPath, entry.CreatedUtc, entry.Trigger, entry.SizeBytes), ct);
        var here = new BackupEntry(done.FileName, done.CreatedUtc, done.Trigger, done.SizeBytes, BackupPlace.Device);

        // The safety backup taken before the restore lives only on this device,
        // and would vanish with the next reinstall — so it goes up too, when it can.
        return await TryUploadAsync(here, ct);
    }

    public async Task DeleteAsync(BackupEntry entry, CancellationToken ct = default)
    {
        // Device and cloud copies are removed one after the other; if the device delete throws,
        // the cloud copy stays.
        if (entry.OnDevice)
        {
            var device = _maintenance.PathFor(entry.FileName);
            await _maintenance.DeleteBackupAsync(new DatabaseBackup(device, entry.CreatedUtc, entry.Trigger, entry.SizeBytes), ct);
        }

        if (entry.InCloud)
        {
            await _store.DeleteAsync(BackupFileName.ToBlobName(entry.FileName), ct);
        }
    }

    public async Task<BackupEntry> ClearAllDataAsync(CancellationToken ct = default)
    {
        var done = await _maintenance.ClearAllDataAsync(ct);
        var entry = new BackupEntry(done.FileName, done.CreatedUtc, done.Trigger, done.SizeBytes, BackupPlace.Device);

        // Clearing the archive is the canonical destructive act — the cloud keeps
        // the copy of everything, which is the other half of the whole point.
        return await TryUploadAsync(entry, ct);
    }

    /// <summary>
    /// Whether a backup taken under this trigger is also sent to the cloud: the user's
    /// own backups and those before a destructive act are.
    /// </summary>
    private static bool WorthKeepingOffDevice(BackupTrigger trigger) =>
        trigger is BackupTrigger.Manual or BackupTrigger.BeforeRestore or BackupTrigger.BeforeClear or BackupTrigger.BeforeCloudPull;

    private async Task<BackupEntry> TryUploadAsync(BackupEntry entry, CancellationToken ct)
    {
        try
        {
            // No cloud is not an error: the entry goes back as Device-only.
            if (!await _store.IsAvailableAsync(ct))
            {
                return entry;
            }

            return await UploadAsync(entry, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on; every other failure is swallowed.
            throw;
        }
        catch
        {
            // No connection, a cloud error — the backup stays on the device, where
            // everything else in this app keeps working; the next one retries.
            return entry;
        }
    }

    private async Task<IReadOnlyList<CloudBlob>> CloudBackupsAsync(CancellationToken ct)
    {
        try
        {
            if (!await _store.IsAvailableAsync(ct))
            {
                return [];
            }

            return await _store.ListAsync(BackupFileName.CloudPrefix, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return [];
        }
    }

    private async Task PruneCloudAsync(CancellationToken ct)
    {
        // Newest first by the time in the name, or the modified time when the name is not ours;
        // everything after the first 12 is deleted, for example 14 blobs lose the 2 oldest.
        var blobs = (await CloudBackupsAsync(ct))
            .Select(b => (Blob: b, CreatedUtc: BackupFileName.TryFileNameFromBlob(b.Name, out var f) ? CreatedOf(f, b) : b.Info.LastModified))
            .OrderByDescending(x => x.CreatedUtc)
            .Skip(CloudBackupsKept);

        foreach (var (blob, _) in blobs)
        {
            try
            {
                // Only blobs under the backup prefix are listed here, so device files and other
                // blobs are never touched.
                await _store.DeleteAsync(blob.Name, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Housekeeping; a backup that won't delete is retried next time.
            }
        }
    }

    private static DateTimeOffset CreatedOf(string fileName, CloudBlob blob)
    {
        return BackupFileName.TryParse(fileName, out var createdUtc, out _) ? createdUtc : blob.Info.LastModified;
    }

    private static BackupTrigger TriggerOf(string fileName)
    {
        return BackupFileName.TryParse(fileName, out _, out var trigger) ? trigger : BackupTrigger.Imported;
    }
}
