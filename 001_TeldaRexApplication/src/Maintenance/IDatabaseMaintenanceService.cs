
namespace TeldaRex.Application.Maintenance;

/// <summary>
/// Local SQLite backups (FR-APP-6 / FR-APP-7) and the cloud sync legs that sit
/// on top of them (devices-and-cloud.md §5–§17).
///
/// Retired in phase 10 (devices-and-cloud-phase10.md §15.1): it modelled one
/// backend as the whole story, read the cloud's list off the device directory
/// and called that "fetch succeeded", and ran ClearAll/Restore with no carrier
/// check — so a device-shaped archive could destroy a cloud household. Its
/// device-directory primitives live on as private methods of
/// <see cref="DatabaseMaintenanceService"/>, behind <see cref="IBackupService"/>,
/// which is the one surface the backups UI talks to now.
///
/// Why: (pre-phase-10 note) phase 7 ingestion adds an importer for every transaction
/// source (FR-ING-16) and for manual entries (FR-ING-9), which makes this phase's
/// answer "back up the whole database" rather than "back up household X" the
/// first one that matches the spec — coverage.md §3.1. nothing below
/// partitions by household yet, and nothing needs to until a coordinator ships multiple households,
/// which is also the first time the manifest's <c>HouseholdId</c> field
/// (FR-DATA-6) carries a value.
/// </summary>
public interface IDatabaseMaintenanceService
{
    /// <summary>The backup folder on this device — FR-DATA-6's durable location. Public for the one in-scope read-only consumer (syncbackups.md §16.8): the Settings screen's "Show in file explorer" affordance (<c>BackupFileExplorer.OpenFolder</c>). Nothing else should reach for it directly — the seam rule (device-and-cloud.md §13.4) still applies to every other caller.</summary>
    string BackupDirectory { get; }

    /// <summary>
    /// Path of a backup file as the OS shows it — what the dialog stores on the
    /// entry instead of the absolute directory ever appearing in it (FR-DATA-6).
    /// </summary>
    string PathFor(string fileName);

    /// <summary>
    /// Writes a checkpointed snapshot, hashes it, and appends a manifest entry
    /// (FR-DATA-6) carrying its schema version — the entry previously returned so
    /// phase 10 can replicate it (same name/size/hash) when the cloud leg lands.
    /// No export runs on the app tier.
    /// </summary>
    Task<DatabaseBackup> BackupAsync(BackupTrigger trigger = BackupTrigger.Manual, CancellationToken ct = default);

    /// <summary>
    /// Manifest-joined read of the backup folder — what Settings renders (FR-APP-7).
    /// The version and day-count ship with every entry (FR-DATA-6) precisely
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

    /// <summary>Runs <see cref="BackupAsync"/> first (trigger <see cref="BackupTrigger.BeforeClear"/>), then deletes every user row (credentials and settings included, FR-DATA-7) and reseeds defaults.</summary>
    Task<DatabaseBackup> ClearAllDataAsync(CancellationToken ct = default);
}
