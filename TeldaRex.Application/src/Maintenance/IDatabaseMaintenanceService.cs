
namespace TeldaRex.Application.Maintenance;

/// <summary>
/// Local SQLite backups and the cloud sync legs that sit
/// on top of them.
///
/// Retired as the backups surface: it modelled one
/// backend as the whole story, read the cloud's list off the device directory
/// and called that "fetch succeeded", and ran ClearAll/Restore with no carrier
/// check — so a device-shaped archive could destroy a cloud household. Its
/// device-directory primitives live on as private methods of
/// <c>SqliteDatabaseMaintenanceService</c>, behind <see cref="IBackupService"/>,
/// which is the one surface the backups UI talks to now.
///
/// Why: ingestion adds an importer for every transaction
/// source and for manual entries, which makes the
/// answer "back up the whole database" rather than "back up household X" the
/// one that matches. Nothing below
/// partitions by household yet, and nothing needs to until a coordinator ships multiple households.
/// </summary>
public interface IDatabaseMaintenanceService
{
    /// <summary>The backup folder on this device — its durable location. Public for the one in-scope read-only consumer: the Settings screen's "Show in file explorer" affordance. Nothing else should reach for it directly — the seam rule still applies to every other caller.</summary>
    string BackupDirectory { get; }

    /// <summary>
    /// Path of a backup file as the OS shows it — what the dialog stores on the
    /// entry instead of the absolute directory ever appearing in it.
    /// </summary>
    string PathFor(string fileName);

    /// <summary>
    /// Writes a checkpointed snapshot, hashes it, and appends a manifest entry
    /// carrying its schema version — the entry returned so
    /// the cloud leg can replicate it (same name/size/hash).
    /// No export runs on the app tier.
    /// </summary>
    Task<DatabaseBackup> BackupAsync(BackupTrigger trigger = BackupTrigger.Manual, CancellationToken ct = default);

    /// <summary>
    /// Manifest-joined read of the backup folder — what Settings renders.
    /// The version and day-count ship with every entry precisely
    /// so this method never has to open the database just to list it.
    /// </summary>
    Task<IReadOnlyList<DatabaseBackup>> ListBackupsAsync(CancellationToken ct = default);

    /// <summary>
    /// Verifies integrity, takes an auto-backup of the current data, then closes
    /// the live connection, copies the chosen file into place, and deletes the
    /// WAL sidecars so the new file is what the next open sees.
    /// </summary>
    Task<DatabaseBackup> RestoreAsync(DatabaseBackup backup, CancellationToken ct = default);

    /// <summary>Removes the archive and its manifest entry. Unrecorded files are names-only, so their hash is read before the delete.</summary>
    Task DeleteBackupAsync(DatabaseBackup backup, CancellationToken ct = default);

    /// <summary>Runs <see cref="BackupAsync"/> first (trigger <see cref="BackupTrigger.BeforeClear"/>), then deletes every user row (credentials and settings included) and reseeds defaults.</summary>
    Task<DatabaseBackup> ClearAllDataAsync(CancellationToken ct = default);
}
