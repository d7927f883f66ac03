
namespace TeldaRex.Application.Maintenance;

/// <summary>
/// Local SQLite backups and the unified backup
/// view across the device and the cloud.
///
/// This is the successor to <see cref="IDatabaseMaintenanceService"/>,
/// which treats one backend as the whole story: <c>ListBackupsAsync</c> there
/// reads the device directory and stops, so the earlier aggregate Restore nuked a
/// cloud household by applying a device-shaped archive to it. This interface is
/// the one surface the backups UI talks to now; the old service died with the
/// grid it fed. The grid screen itself is still parked.
/// </summary>
public interface IBackupService
{
    /// <summary>
    /// The backup directory on this device. Cloud archives live server-side,
    /// so this exists only for the
    /// reveal-in-explorer leg — the one place a binary is read
    /// locally besides Restore.
    /// </summary>
    string BackupDirectory { get; }

    /// <summary>True when a cloud account is linked on this device. Drives the cloud
    /// leg and its "needs sync" affordance.</summary>
    Task<bool> IsCloudAvailableAsync(CancellationToken ct = default);

    /// <summary>
    /// Every archive this device can see, across both places. A remote read
    /// can throw <see cref="TeldaRexException"/> — that propagates as-is and
    /// the caller renders the message on the same error line it always did.
    /// </summary>
    Task<IReadOnlyList<BackupEntry>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Writes a checkpointed snapshot, hashes it, and appends a manifest
    /// entry carrying its schema version — the entry an upload
    /// replicates (same name/size/hash), so no export runs on the app tier.
    /// A manual backup, or one before a restore, clear or cloud pull, is also
    /// uploaded when the drive answers. The pass at app start backs up through
    /// the maintenance service instead, so it never looks for a connection.
    /// Folder path unchanged — scripted callers keep working.
    /// </summary>
    Task<BackupEntry> BackupAsync(BackupTrigger trigger = BackupTrigger.Manual, CancellationToken ct = default);

    /// <summary>
    /// Device→cloud upload. Moves a device-only manual
    /// backup to the sync-folder root via an atomic temp+rename, idempotent on
    /// name+size. Throws <c>Maintenance.Backup.HashMismatch</c> as the tamper
    /// gate before shipping anything that didn't read back cleanly;
    /// returns the entry for its new cloud location (name, size, hash unchanged).
    /// Throws on a device-only entry that carries no bytes (<c>Maintenance.Backup.NoContent</c>)
    /// and <c>Maintenance.Backup.SchemaUnsupported</c> on one carrying a newer schema.
    /// </summary>
    Task<BackupEntry> UploadAsync(BackupEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Restores an archive. Two things <see cref="IDatabaseMaintenanceService.RestoreAsync"/>
    /// did per-service that this method does once for everyone: it refuses a
    /// device-shaped file aimed at a cloud household
    /// (<c>Maintenance.Backup.WrongCarrier</c>) before ClearAll ever runs, and it
    /// takes the auto-backup itself, after the point of no return.
    /// </summary>
    Task<BackupEntry> RestoreAsync(BackupEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Deletes the archive from wherever it lives. A cloud deletion is surfaced
    /// rather than faked locally — the server holds the bytes, and pretending it
    /// didn't would leave the two saying different things.
    /// </summary>
    Task DeleteAsync(BackupEntry entry, CancellationToken ct = default);

    /// <summary>
    /// Auto-backups first, then deletes every user row (credentials and
    /// settings included), chosen by the entry's carrier: ClearAll
    /// for a device archive, the server's <c>POST /db/clear</c> for a cloud
    /// one. Either way the API bearer survives — cloud data is server-held, so
    /// invalidating it would strand the device on its own clear.
    /// </summary>
    Task<BackupEntry> ClearAllDataAsync(CancellationToken ct = default);
}
