using System.Data.Common;
using TeldaRex.Application.Maintenance;
using TeldaRex.Application.Sync;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Infrastructure.Sync;

/// <summary>
/// The SQLite-backed <see cref="ILocalDatabaseSnapshot"/>: export clones the live file and thins the copy
/// to the share scope (only the demo household, or everything but it) before compacting; import validates
/// the incoming file, backs up the current one and replaces it.
/// </summary>
public sealed class SqliteDatabaseSnapshot : ILocalDatabaseSnapshot
{
    private readonly LocalDatabaseLocation location;
    private readonly IDatabaseMaintenanceService maintenance;

    public SqliteDatabaseSnapshot(LocalDatabaseLocation location, IDatabaseMaintenanceService maintenance)
    {
        this.location = location;
        this.maintenance = maintenance;
    }

    private string DbPath => location.DbPath;

    // ---- export / dump ----

    public async Task ExportAsync(SyncScope scope, string destinationPath, CancellationToken ct = default)
    {
        // The live file is never edited; all trimming happens on the copy at the destination.
        await SqliteFile.CopyAsync(DbPath, destinationPath, ct);
        await using var db = SqliteFile.Open(destinationPath);
        await db.OpenAsync(ct);
        var demo = SqliteFile.ScalarString(db,
            "SELECT Id FROM Households WHERE Name = $n", ("$n", "Demo Household"));
        if (demo is not null)
        {
            // Demo scope keeps only rows of the demo household; any other scope removes them.
            // Without a demo household the copy is exported whole.
            var keepDemoOnly = scope == SyncScope.Demo;
            // Tables are thinned in name order, not link order, so foreign keys are off for the
            // deletes, as for the merge and the clear.
            SqliteFile.Exec(db, "PRAGMA foreign_keys = OFF");
            // Child tables are cleared before Households, so rows never point at a household that
            // is already gone.
            foreach (var table in SqliteFile.TablesWithColumn(db, "HouseholdId"))
                SqliteFile.Exec(db, $"DELETE FROM \"{table}\" WHERE HouseholdId {(keepDemoOnly ? "<>" : "=")} $id", ("$id", demo));
            SqliteFile.Exec(db, "DELETE FROM Households WHERE Id " + (keepDemoOnly ? "<>" : "=") + " $id", ("$id", demo));
            // No cascade runs with foreign keys off: rows without a HouseholdId whose parent went
            // (a tax return's deduction lines) go here.
            while (SqliteFile.ScalarString(db, "SELECT \"table\" FROM pragma_foreign_key_check WHERE rowid IS NOT NULL LIMIT 1") is { } child)
                SqliteFile.Exec(db, $"DELETE FROM \"{child}\" WHERE rowid IN (SELECT rowid FROM pragma_foreign_key_check($t))", ("$t", child));
        }
        // Deleted pages stay in the file until VACUUM, so without it the upload would keep its
        // original size.
        SqliteFile.Exec(db, "VACUUM"); // compact after the deletes
    }

    /// <summary>Directly puts a real database snapshot at the local path (first-time pull / dump restore).</summary>
    public async Task ImportRealAsync(string sourcePath, CancellationToken ct = default)
    {
        // Validation runs before the backup and replace, so a corrupt download leaves the current
        // database untouched.
        await SqliteFile.ValidateAsync(sourcePath, "The downloaded file", ct);
        // A first pull has no local file, so there is nothing to back up.
        if (File.Exists(DbPath))
            await maintenance.BackupAsync(BackupTrigger.BeforeCloudPull, ct);
        SqliteFile.Replace(DbPath, sourcePath);
    }

    // ---- cell-level merge ----

    private string BasePath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(DbPath))!, "sync-base.db");

    /// <summary>True when a sync base exists from a previous reconciliation (this file is known to the cloud).</summary>
    public bool HasSyncBase => File.Exists(BasePath);

    /// <summary>Three-way cell-level merge of the downloaded cloud copy into the local data
    /// — see <see cref="SqliteSyncMerger"/>.</summary>
    public async Task<SyncMergeResult> MergeRealAsync(string remotePath, CancellationToken ct = default)
    {
        await SqliteFile.ValidateAsync(remotePath, "The cloud copy", ct);
        if (File.Exists(DbPath))
            await maintenance.BackupAsync(BackupTrigger.BeforeCloudPull, ct); // one-click recovery undoes a merge
        await using var db = SqliteFile.Open(DbPath);
        await db.OpenAsync(ct);
        // Without a sync base the merger gets null and has no common ancestor to compare against.
        return SqliteSyncMerger.Merge(db, remotePath, HasSyncBase ? BasePath : null);
    }

    /// <summary>Records the downloaded cloud copy as the sync base — call only after it has been
    /// successfully merged and uploaded (store-then-commit), so the base always equals cloud-as-committed.</summary>
    public Task SaveSyncBaseAsync(string syncedPath, CancellationToken ct = default)
    {
        // Copying to a temp file and then moving it means a crash mid-copy never leaves a
        // half-written base in place.
        var tmp = BasePath + ".tmp";
        File.Copy(syncedPath, tmp, overwrite: true);
        File.Move(tmp, BasePath, overwrite: true);
        return Task.CompletedTask;
    }

    public async Task<bool> HasDemoAsync(CancellationToken ct = default)
    {
        if (!File.Exists(DbPath)) return false;
        await using var db = SqliteFile.Open(DbPath);
        await db.OpenAsync(ct);
        return SqliteFile.ScalarString(db, "SELECT Id FROM Households WHERE Name = $n", ("$n", "Demo Household")) is not null;
    }
}
