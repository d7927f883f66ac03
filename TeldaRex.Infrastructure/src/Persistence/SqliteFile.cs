using Microsoft.Data.Sqlite;

namespace TeldaRex.Infrastructure.Persistence;

/// <summary>
/// Connections to the app's own SQLite file, for work that must run on the file itself:
/// the online copy pulls the live file aside through the backup API, and the replace path
/// swaps a pulled file into place before the app's own connection ever opens it.
/// </summary>
internal static class SqliteFile
{
    internal static SqliteConnection Open(string path) => new(new SqliteConnectionStringBuilder
    {
        DataSource = path,
        Mode = SqliteOpenMode.ReadWriteCreate,
        // Every call opens and closes its own connection. With pooling, the file would stay
        // open after this connection "closes", and a later delete or copy of it could fail.
        Pooling = false,
    }.ToString());

    /// <summary>
    /// Write the file's database to another path via the backup API, which copies a
    /// consistent snapshot even while the file is in use.
    /// </summary>
    internal static async Task CopyAsync(string sourcePath, string destinationPath, CancellationToken ct = default)
    {
        // Deleted first so the backup writes into a fresh file rather than merging into an old
        // database.
        if (File.Exists(destinationPath))
            File.Delete(destinationPath);

        await using var source = Open(sourcePath);
        await source.OpenAsync(ct);

        // Under WAL, committed rows may still sit in the -wal sidecar; move them into the
        // main file before copying.
        Exec(source, "PRAGMA wal_checkpoint(TRUNCATE)");

        await using var dest = Open(destinationPath);
        await dest.OpenAsync(ct);
        // Runs after the checkpoint, so the snapshot includes rows that were only in the -wal
        // file.
        source.BackupDatabase(dest);
    }

    /// <summary>Swap a pulled file into place as the app's database, sidecars and all.</summary>
    internal static void Replace(string dbPath, string sourcePath)
    {
        // A pooled connection would keep the file open and make the delete fail.
        SqliteConnection.ClearAllPools();
        // The old -wal and -shm are deleted too; left beside the new file, SQLite could replay
        // stale pages onto it.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = dbPath + suffix;
            if (File.Exists(path))
                File.Delete(path);
        }
        // Runs only after the deletes, so a failed delete throws before the destination is
        // touched; a failed copy leaves no database at dbPath.
        File.Copy(sourcePath, dbPath);
    }

    /// <summary>
    /// Confirm a file is a readable database holding at least one table. It only reads, so
    /// it is safe to run against a file in use — and the cheapest protection for the app's own
    /// data: better a refused restore than a copied-in file that only fails at next startup,
    /// after the database it replaced is already gone.
    /// </summary>
    internal static async Task ValidateAsync(string path, string subject, CancellationToken ct = default)
    {
        if (!File.Exists(path))
            throw new InvalidOperationException($"{subject} is missing.");

        try
        {
            // ReadWriteCreate would create an empty file here if it vanished after the existence
            // check; the zero-table test then rejects it.
            await using var db = Open(path);
            await db.OpenAsync(ct);
            // An unparsable count counts as zero tables and is rejected.
            var tables = int.TryParse(ScalarString(db, "SELECT count(*) FROM sqlite_master"), out var n) ? n : 0;
            if (tables == 0)
                throw new InvalidOperationException("empty schema");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"{subject} is not a valid database; keeping the current data.", ex);
        }
    }

    /// <summary>Table names in a connection's database, sqlite bookkeeping excluded.</summary>
    internal static IReadOnlyList<string> UserTables(SqliteConnection db)
    {
        var names = new List<string>();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND name <> '__EFMigrationsHistory'";
        using var r = cmd.ExecuteReader();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    /// <summary>Tables carrying the given column.</summary>
    internal static IEnumerable<string> TablesWithColumn(SqliteConnection db, string column)
    {
        foreach (var table in UserTables(db))
        {
            using var cmd = db.CreateCommand();
            // Doubling embedded quotes keeps a table name with a quote in it a single identifier.
            // Column 1 of table_info is the column name.
            cmd.CommandText = $"PRAGMA table_info(\"{table.Replace("\"", "\"\"")}\")";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    yield return table;
                    // One match is enough; stop reading this table's columns.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Parameters are bound by name, so each tuple's string must match a placeholder in sql.
    /// </summary>
    internal static void Exec(SqliteConnection db, string sql, params (string, object)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
        cmd.ExecuteNonQuery();
    }

    internal static string? ScalarString(SqliteConnection db, string sql, params (string, object)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
        var value = cmd.ExecuteScalar();
        // A NULL or missing first row comes back as null, not as an empty string.
        return value is null or DBNull ? null : value.ToString();
    }
}
