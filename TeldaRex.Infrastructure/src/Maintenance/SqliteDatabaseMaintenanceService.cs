using Microsoft.Data.Sqlite;
using TeldaRex.Application.Maintenance;
using TeldaRex.Application.Sync;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Infrastructure.Maintenance;

/// <summary>
/// The one place that writes, finds and removes backups of the local database.
/// </summary>
public sealed class SqliteDatabaseMaintenanceService : IDatabaseMaintenanceService
{
    private readonly LocalDatabaseLocation _location;
    private readonly DatabaseBackupLocation _backups;
    private readonly TimeProvider _time;

    public SqliteDatabaseMaintenanceService(LocalDatabaseLocation location, DatabaseBackupLocation backups, TimeProvider time)
    {
        _location = location;
        _backups = backups;
        _time = time;
    }

    private string DbPath => _location.DbPath;

    public string BackupDirectory => _backups.DirectoryPath;

    public string PathFor(string fileName)
    {
        // Only a bare name is accepted. Anything with a directory part, such as "../x.db" or
        // "sub/x.db", differs from its own file name and is rejected, so the result always sits
        // directly in the backup folder.
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName)
            throw new ArgumentException($"'{fileName}' isn't a backup file name.", nameof(fileName));
        return Path.Combine(BackupDirectory, fileName);
    }

    public async Task<DatabaseBackup> BackupAsync(BackupTrigger trigger = BackupTrigger.Manual, CancellationToken ct = default)
    {
        var backup = await CopyAsync(trigger, ct);
        // Manual backups skip rotation. Only the automatic kinds are pruned, so a manual backup
        // never pushes an automatic one out.
        if (trigger != BackupTrigger.Manual)
            PruneAutomatic();
        return backup;
    }

    private async Task<DatabaseBackup> CopyAsync(BackupTrigger trigger, CancellationToken ct)
    {
        if (!File.Exists(DbPath))
            throw new InvalidOperationException("There's no database on this device to back up yet.");

        // Creating the folder is a no-op when it already exists. The first backup on a device
        // needs it.
        Directory.CreateDirectory(BackupDirectory);

        var now = _time.GetUtcNow();
        var path = NextFreePath(now, trigger);

        await SqliteFile.CopyAsync(DbPath, path, ct);
        return Describe(new FileInfo(path));
    }

    public Task<IReadOnlyList<DatabaseBackup>> ListBackupsAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(BackupDirectory))
            return Task.FromResult<IReadOnlyList<DatabaseBackup>>([]);

        IReadOnlyList<DatabaseBackup> list = new DirectoryInfo(BackupDirectory).EnumerateFiles("*.db")
            .Select(Describe)
            .OrderByDescending(b => b.CreatedUtc)
            .ToList();
        return Task.FromResult(list);
    }

    public async Task<DatabaseBackup> RestoreAsync(DatabaseBackup backup, CancellationToken ct = default)
    {
        // The file is validated before anything is copied or replaced, so a bad backup leaves both
        // the live database and the folder untouched.
        await SqliteFile.ValidateAsync(backup.FilePath, "That backup", ct);

        // The database being walked away from is copied first, so the restore is itself something
        // you can go back to.
        var walkingAwayFrom = await CopyAsync(BackupTrigger.BeforeRestore, ct);

        // This runs only after the safety copy has been written, so a failed copy stops the
        // restore before the live file changes.
        SqliteFile.Replace(DbPath, backup.FilePath);

        // Restoring a backup is itself a change, so it goes through the same rotation as any other.
        PruneAutomatic(keep: backup.FilePath);
        return walkingAwayFrom;
    }

    public Task DeleteBackupAsync(DatabaseBackup backup, CancellationToken ct = default)
    {
        // Only ever delete from the backup folder, whatever path was handed in.
        if (!IsInsideBackupFolder(backup.FilePath))
            throw new InvalidOperationException("That file isn't in the backup folder.");
        // A file already gone counts as deleted rather than as an error.
        if (File.Exists(backup.FilePath))
            File.Delete(backup.FilePath);
        return Task.CompletedTask;
    }

    public async Task<DatabaseBackup> ClearAllDataAsync(CancellationToken ct = default)
    {
        var safety = await BackupAsync(BackupTrigger.BeforeClear, ct);

        using var db = SqliteFile.Open(DbPath);
        await db.OpenAsync(ct);

        // Deleting the rows takes any tables added later with them, so a full clear really is a clear.
        SqliteFile.Exec(db, "PRAGMA foreign_keys = OFF");
        var tables = SqliteFile.UserTables(db);
        await using (var tx = await db.BeginTransactionAsync(ct))
        {
            foreach (var table in tables)
                SqliteFile.Exec(db, $"DELETE FROM \"{table.Replace("\"", "\"\"")}\"");
            // The sqlite_sequence table exists only once some table uses AUTOINCREMENT. Clearing
            // it resets those counters.
            if (SqliteFile.ScalarString(db, "SELECT name FROM sqlite_master WHERE type='table' AND name='sqlite_sequence'") is not null)
                SqliteFile.Exec(db, "DELETE FROM sqlite_sequence");
            await tx.CommitAsync(ct);
        }
        SqliteFile.Exec(db, "PRAGMA foreign_keys = ON");

        // Give the space back and fold the emptied pages out of the wal, so the file on disk is what
        // "empty" means rather than what "empty" used to be.
        SqliteFile.Exec(db, "VACUUM");
        SqliteFile.Exec(db, "PRAGMA wal_checkpoint(TRUNCATE)");
        return safety;
    }

    /// <summary>
    /// Finds a name that isn't taken, down to the second. Two backups in the same second do happen,
    /// and a silent overwrite there is the worst version of this feature.
    /// </summary>
    private string NextFreePath(DateTimeOffset now, BackupTrigger trigger)
    {
        var name = BackupFileName.For(now, trigger);
        var stem = Path.GetFileNameWithoutExtension(name);
        var path = Path.Combine(BackupDirectory, name);

        // Suffixes start at 2, so the second copy in a second is "stem-2.db", the third
        // "stem-3.db", and so on.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(BackupDirectory, $"{stem}-{n}.db");
        return path;
    }

    /// <summary>
    /// A backup's name carries when and why, so the list doesn't depend on which filesystem this is.
    /// Anything that isn't ours — something dropped in the folder — is still listed, with the file's own time.
    /// </summary>
    private static DatabaseBackup Describe(FileInfo file)
    {
        if (!BackupFileName.TryParse(file.Name, out var created, out var trigger))
            return new DatabaseBackup(file.FullName, new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero), BackupTrigger.Imported, file.Length);

        return new DatabaseBackup(file.FullName, created, trigger, file.Length);
    }

    private const int AutomaticBackupsKept = 10;

    /// <summary>
    /// Keeps the automatic backups rotating rather than filling up. Manual backups and files dropped
    /// in from elsewhere don't count against the ten and are never pruned.
    /// </summary>
    private void PruneAutomatic(string? keep = null)
    {
        var automatic = new DirectoryInfo(BackupDirectory).EnumerateFiles("*.db")
            .Select(Describe)
            .Where(b => b.Trigger is BackupTrigger.BeforeRestore or BackupTrigger.BeforeClear or BackupTrigger.BeforeCloudPull or BackupTrigger.BeforeUpgrade);

        // Never prune the backup that was just restored from.
        foreach (var old in automatic
                     .Where(b => keep is null || !string.Equals(Path.GetFullPath(b.FilePath), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(b => b.CreatedUtc)
                     .Skip(AutomaticBackupsKept))
        {
            try { File.Delete(old.FilePath); }
            catch { /* An old copy left behind isn't worth failing a backup over. */ }
        }
    }

    private bool IsInsideBackupFolder(string path) =>
        Path.GetDirectoryName(Path.GetFullPath(path))?.TrimEnd(Path.DirectorySeparatorChar)
            .Equals(Path.GetFullPath(BackupDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) == true;
}
