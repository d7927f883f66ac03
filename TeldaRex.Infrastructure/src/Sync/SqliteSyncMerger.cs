/*
 * Merges another SQLite database file into an open target connection, using each table's Id,
 * ModifiedUtc and Version columns as a stamp that decides which copy of a row wins. Merge attaches
 * the other file as schema o, and the base file as schema b when one exists. Guard then checks
 * that the two files can be merged at all. Inside one immediate transaction, MergeTable and Upsert
 * copy winning rows and apply deletions made on the other side. Rows left without a valid foreign
 * key by the merge are then nulled or deleted before commit, and the attachments are detached
 * afterwards.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TeldaRex.Application.Sync;
using TeldaRex.Infrastructure.Persistence;

namespace TeldaRex.Infrastructure.Sync;
internal static class SqliteSyncMerger
{
    /// <summary>
    /// Returns counts of adopted rows, removed rows and conflicts, and whether a base was used.
    /// With a base, changes are judged three-way; without one, incoming rows are compared only with
    /// local stamps and no deletions are carried over.
    /// </summary>
    internal static SyncMergeResult Merge(SqliteConnection target, string otherPath, string? basePath)
    {
        SqliteFile.Exec(target, "PRAGMA busy_timeout = 10000");
        // Foreign keys are off so tables can be written in any order; the orphan passes below
        // repair references afterwards, since foreign_key_check still reports violations with
        // enforcement off.
        SqliteFile.Exec(target, "PRAGMA foreign_keys = OFF");
        SqliteFile.Exec(target, "ATTACH DATABASE $p AS o", ("$p", otherPath));
        // A null path or a missing file both mean no base, which makes every table merge two-way.
        var hasBase = basePath is not null && File.Exists(basePath);
        if (hasBase)
            SqliteFile.Exec(target, "ATTACH DATABASE $p AS b", ("$p", basePath!));
        try
        {
            // Runs before the transaction, so a refusal leaves the target untouched.
            Guard(target, hasBase);
            // Orphans that already existed are recorded so the cleanup passes only touch rows
            // broken by this merge.
            var orphansBefore = Orphans(target);
            // Tables that any foreign key points at; Upsert won't delete unique-index blockers
            // from these.
            var referenced = ReferencedTables(target);
            var adopted = 0;
            var removedTotal = 0;
            var conflictTotal = 0;
            // IMMEDIATE takes the write lock at once, so every table merge and the orphan cleanup
            // commit or roll back together.
            SqliteFile.Exec(target, "BEGIN IMMEDIATE");
            try
            {
                foreach (var table in SqliteFile.UserTables(target))
                {
                    var m = MergeTable(target, table, hasBase, referenced.Contains(table));
                    adopted += m.Updated;
                    removedTotal += m.Removed;
                    conflictTotal += m.Conflict;
                }
                // Deleting an orphan can strand its own children, so the check repeats until no
                // new orphans appear, for at most ten passes.
                for (var pass = 0; pass < 10; pass++)
                {
                    var fresh = Orphans(target).Where(o => !orphansBefore.Contains(o)).ToList();
                    if (fresh.Count == 0) break;
                    foreach (var (table, rowid, fkid) in fresh)
                    {
                        var fk = ForeignKey(target, table, fkid);
                        // A key declared ON DELETE SET NULL is honoured by nulling its columns,
                        // counted as adopted; any other action deletes the orphan row.
                        if (fk is not null && fk.OnDelete == "SET NULL")
                        {
                            var assign = string.Join(", ", fk.Columns.Select(c => $"\"{c}\" = NULL"));
                            SqliteFile.Exec(target, $"UPDATE main.\"{table}\" SET {assign} WHERE rowid = $r", ("$r", rowid));
                            adopted++;
                            continue;
                        }
                        SqliteFile.Exec(target, $"DELETE FROM main.\"{table}\" WHERE rowid = $r", ("$r", rowid));
                        removedTotal++;
                    }
                }
                SqliteFile.Exec(target, "COMMIT");
            }
            catch
            {
                // Undoes all table changes before rethrowing; the finally block still detaches
                // both schemas.
                SqliteFile.Exec(target, "ROLLBACK");
                throw;
            }
            return new SyncMergeResult(adopted, removedTotal, conflictTotal, hasBase);
        }
        finally
        {
            if (hasBase) SqliteFile.Exec(target, "DETACH DATABASE b");
            SqliteFile.Exec(target, "DETACH DATABASE o");
        }
    }
    /// <summary>
    /// Throws when the other file has a migration Id missing locally. Without a base, it also
    /// throws when both sides hold households not named Demo Household and no Id is shared,
    /// case-insensitively. For example, local {A} with other {B} throws, while local {A} with other
    /// {A, B} passes.
    /// </summary>
    private static void Guard(SqliteConnection target, bool hasBase)
    {
        var localHistory = Strings(target, "SELECT MigrationId FROM main.__EFMigrationsHistory");
        var otherHistory = Strings(target, "SELECT MigrationId FROM o.__EFMigrationsHistory");
        if (otherHistory.Except(localHistory).Any())
            throw new SyncRefusedException("Another device saved your data with a newer version of TeldaRex. Update the app on this device to sync again.");
        // With a base, the household check is skipped.
        if (hasBase) return;
        var demoName = "Demo Household";
        var localHouseholds = Strings(target, "SELECT Id FROM main.Households WHERE Name <> $n", ("$n", demoName));
        var otherHouseholds = Strings(target, "SELECT Id FROM o.Households WHERE Name <> $n", ("$n", demoName));
        if (localHouseholds.Count > 0 && otherHouseholds.Count > 0 && !localHouseholds.Overlaps(otherHouseholds))
            throw new SyncRefusedException("This device and your cloud drive hold different households, so they were not merged. Restore the one to keep from Settings > Data & Backup.");
    }
    /// <summary>
    /// Skips tables lacking any stamp column on either side. Only columns present in both schemas
    /// are copied, so on update a column missing from the other file keeps its local value.
    /// </summary>
    private static (int Updated, int Removed, int Conflict) MergeTable(SqliteConnection db, string table, bool hasBase, bool referenced)
    {
        var local = Columns(db, "main", table);
        var other = Columns(db, "o", table);
        string[] stampCols = ["Id", "ModifiedUtc", "Version"];
        if (!stampCols.All(local.Contains) || !stampCols.All(other.Contains))
            return (0, 0, 0);
        var cols = local.Where(other.Contains).ToList();
        // The base table needs the stamp columns too; otherwise this table is merged two-way and
        // no deletions are applied.
        var trackBase = hasBase && stampCols.All(Columns(db, "b", table).Contains);
        var localStamps = Stamps(db, "main", table);
        var baseStamps = trackBase ? Stamps(db, "b", table) : new Dictionary<string, Stamp>();
        // Only unique indexes whose columns are all copied can be probed for blockers in Upsert.
        var uniques = UniqueIndexes(db, table).Where(ix => ix.All(cols.Contains)).ToList();
        var updated = 0;
        var removed = 0;
        var conflict = 0;
        var select = string.Join(", ", cols.Select(c => "x.\"" + c + "\""));
        using (var changed = db.CreateCommand())
        {
            // With a base, only rows that differ from their base stamp are read, meaning rows the
            // other side added or edited; IS treats two NULLs as equal.
            changed.CommandText = trackBase
                ? $"SELECT {select} FROM o.\"{table}\" x WHERE NOT EXISTS (SELECT 1 FROM b.\"{table}\" s WHERE s.Id = x.Id AND s.ModifiedUtc IS x.ModifiedUtc AND s.Version IS x.Version)"
                : $"SELECT {select} FROM o.\"{table}\" x";
            // Rows are buffered so the reader is closed before any upsert writes to main.
            var buffered = new List<object?[]>();
            using (var r = changed.ExecuteReader())
                while (r.Read())
                {
                    var row = new object?[cols.Count];
                    for (var i = 0; i < cols.Count; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                    buffered.Add(row);
                }
            var iId = cols.IndexOf("Id");
            var iMod = cols.IndexOf("ModifiedUtc");
            var iVer = cols.IndexOf("Version");
            foreach (var row in buffered)
            {
                var key = Key(row[iId]!);
                // A null Version counts as 0.
                var arrived = new Stamp(row[iId]!, row[iMod]?.ToString(), Convert.ToInt64(row[iVer] ?? 0L, CultureInfo.InvariantCulture));
                Stamp? old;
                localStamps.TryGetValue(key, out old);
                Stamp? base_;
                baseStamps.TryGetValue(key, out base_);
                // An identical stamp means nothing to do and is not a conflict.
                if (old is not null && Same(old, arrived)) continue;
                // The incoming row is taken when it is new locally, when the local row still
                // matches the base, or when Newer says it wins; otherwise the local row stays and
                // a conflict is counted. Example: base (10:00, v1), local (10:00, v1), incoming
                // (09:00, v2) is adopted because only the other side changed it.
                if (old is null || (base_ is not null && Same(old, base_)) || Newer(arrived, old))
                {
                    if (Upsert(db, table, cols, row, uniques, referenced, arrived)) updated++;
                    else conflict++;
                }
                else
                    conflict++;
            }
        }
        if (trackBase)
        {
            var missing = new List<string>();
            using (var gone = db.CreateCommand())
            {
                // Ids present in the base but absent from the other file were deleted on that
                // side.
                gone.CommandText = $"SELECT s.Id FROM b.\"{table}\" s WHERE NOT EXISTS (SELECT 1 FROM o.\"{table}\" x WHERE x.Id = s.Id)";
                using var r = gone.ExecuteReader();
                while (r.Read()) missing.Add(Key(r.GetValue(0)));
            }
            foreach (var key in missing)
            {
                Stamp? localStamp, baseStamp;
                if (!localStamps.TryGetValue(key, out localStamp) || !baseStamps.TryGetValue(key, out baseStamp)) continue;
                // A local edit made since the base outlives the remote delete and counts as a
                // conflict.
                if (!Same(localStamp, baseStamp)) { conflict++; continue; }
                SqliteFile.Exec(db, $"DELETE FROM main.\"{table}\" WHERE Id = $id", ("$id", localStamp.Id));
                removed++;
            }
        }
        return (updated, removed, conflict);
    }
    /// <summary>
    /// Inserts the row, or on an Id clash overwrites every shared column except Id, and returns
    /// true when it writes. On a first failure with error code 19, for a table nothing references,
    /// it looks for rows holding the same unique-index values under another Id. If all of those are
    /// older, it deletes them and retries once. Returning false makes MergeTable count a conflict.
    /// </summary>
    private static bool Upsert(SqliteConnection db, string table, List<string> cols, object?[] row, List<string[]> uniques, bool referenced, Stamp incoming)
    {
        var names = string.Join(", ", cols.Select(c => "\"" + c + "\""));
        var marks = string.Join(", ", cols.Select((_, i) => $"$v{i}"));
        var assign = string.Join(", ", cols.Where(c => c != "Id").Select(c => $"\"{c}\" = excluded.\"{c}\""));
        var sql = $"INSERT INTO main.\"{table}\" ({names}) VALUES ({marks}) ON CONFLICT(Id) DO UPDATE SET {assign}";
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = sql;
                for (var i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue($"$v{i}", row[i] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == 19 && attempt == 0 && !referenced)
            {
                var blockers = new List<Stamp>();
                foreach (var ix in uniques)
                {
                    using var probe = db.CreateCommand();
                    var match = string.Join(" AND ", ix.Select((c, i) => $"\"{c}\" = $k{i}"));
                    probe.CommandText = $"SELECT Id, ModifiedUtc, Version FROM main.\"{table}\" WHERE {match} AND Id <> $id";
                    for (var i = 0; i < ix.Length; i++) probe.Parameters.AddWithValue($"$k{i}", row[cols.IndexOf(ix[i])] ?? DBNull.Value);
                    probe.Parameters.AddWithValue("$id", incoming.Id);
                    using var reader = probe.ExecuteReader();
                    while (reader.Read()) blockers.Add(new Stamp(reader.GetValue(0), reader.IsDBNull(1) ? null : reader.GetValue(1).ToString(), reader.IsDBNull(2) ? 0L : reader.GetInt64(2)));
                }
                // Gives up when no probed index explains the failure, or when any blocker is at
                // least as new; ties keep local data.
                if (blockers.Count == 0 || blockers.Any(c => !Newer(incoming, c))) return false;
                foreach (var c in blockers)
                    SqliteFile.Exec(db, $"DELETE FROM main.\"{table}\" WHERE Id = $id", ("$id", c.Id));
            }
            catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
            {
                // A repeat failure, or one on a referenced table, becomes a conflict instead of an
                // exception, so the transaction continues.
                return false;
            }
        }
        return false;
    }
    /// <summary>
    /// Compares the raw ModifiedUtc text and Version; Id is ignored.
    /// </summary>
    private static bool Same(Stamp a, Stamp b) => a.Modified == b.Modified && a.Version == b.Version;
    /// <summary>
    /// Orders by parsed time, then by Version when the times are equal; a full tie is not newer.
    /// Example: (10:00, v1) against (10:00, v3) is false, and (10:05, v1) against (10:00, v3) is
    /// true.
    /// </summary>
    private static bool Newer(Stamp a, Stamp b)
    {
        var when = Time(a.Modified);
        var then = Time(b.Modified);
        if (when != then) return when > then;
        return a.Version > b.Version;
    }
    private static DateTimeOffset Time(string? s)
    {
        // Null or unparseable text becomes MinValue and so loses to any valid time; text without
        // an offset is read as UTC.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var v) ? v : DateTimeOffset.MinValue;
    }
    private static string Key(object id)
    {
        // Blob Ids become hex; other Ids become upper-cased invariant text, so Ids that differ
        // only in letter case give the same key.
        return id is byte[] b ? Convert.ToHexString(b) : id is null ? "" : Convert.ToString(id, CultureInfo.InvariantCulture)!.ToUpperInvariant();
    }
    /// <summary>
    /// Maps each normalised Id to its stamp, turning a null Version into 0; if two rows share a
    /// key, the last one read wins.
    /// </summary>
    private static Dictionary<string, Stamp> Stamps(SqliteConnection db, string schema, string table)
    {
        var map = new Dictionary<string, Stamp>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT Id, ModifiedUtc, Version FROM {schema}.\"{table}\"";
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) map[Key(reader.GetValue(0))] = new Stamp(reader.GetValue(0), reader.IsDBNull(1) ? null : reader.GetValue(1).ToString(), reader.IsDBNull(2) ? 0L : reader.GetInt64(2));
        return map;
    }
    /// <summary>
    /// Returns an empty list for a table missing from the schema, which makes MergeTable skip it.
    /// </summary>
    private static List<string> Columns(SqliteConnection db, string schema, string table)
    {
        var names = new List<string>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT name FROM pragma_table_info($t, $s)";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$s", schema);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }
    /// <summary>
    /// Gives the column names of each non-primary-key unique index on main, in index order; columns
    /// without a name are dropped, and indexes left empty are omitted.
    /// </summary>
    private static List<string[]> UniqueIndexes(SqliteConnection db, string table)
    {
        var names = new List<string>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM pragma_index_list($t, 'main') WHERE \"unique\" = 1 AND origin <> 'pk'";
            cmd.Parameters.AddWithValue("$t", table);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) names.Add(reader.GetString(0));
        }
        var result = new List<string[]>();
        foreach (var index in names)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT name FROM pragma_index_info($i, 'main') ORDER BY seqno";
            cmd.Parameters.AddWithValue("$i", index);
            var cols = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) if (!reader.IsDBNull(0)) cols.Add(reader.GetString(0));
            if (cols.Count > 0) result.Add(cols.ToArray());
        }
        return result;
    }
    /// <summary>
    /// Gives every table in main that some foreign key names as its parent, compared
    /// case-insensitively.
    /// </summary>
    private static HashSet<string> ReferencedTables(SqliteConnection db)
    {
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in SqliteFile.UserTables(db))
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT \"table\" FROM pragma_foreign_key_list($t, 'main')";
            cmd.Parameters.AddWithValue("$t", table);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) referenced.Add(reader.GetString(0));
        }
        return referenced;
    }
    /// <summary>
    /// Each entry is (child table, rowid, foreign key id); violations with a null rowid are skipped
    /// because they can't be addressed by rowid.
    /// </summary>
    private static HashSet<(string Table, long Rowid, long Fkid)> Orphans(SqliteConnection db)
    {
        var found = new HashSet<(string, long, long)>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA main.foreign_key_check";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            if (!reader.IsDBNull(1))
                found.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(3)));
        return found;
    }
    private sealed record ForeignKeyInfo(string OnDelete, List<string> Columns);
    /// <summary>
    /// Gives the upper-cased ON DELETE action and the child columns in sequence order, or null if
    /// the key id isn't listed.
    /// </summary>
    private static ForeignKeyInfo? ForeignKey(SqliteConnection db, string table, long fkid)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT \"from\", on_delete FROM pragma_foreign_key_list($t, 'main') WHERE id = $id ORDER BY seq";
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$id", fkid);
        using var reader = cmd.ExecuteReader();
        ForeignKeyInfo info = null!;
        while (reader.Read())
        {
            if (info is null)
                info = new ForeignKeyInfo(reader.GetString(1).ToUpperInvariant(), new List<string>());
            info.Columns.Add(reader.GetString(0));
        }
        return info;
    }
    /// <summary>
    /// Collects the first column as case-insensitive strings, skipping NULLs.
    /// </summary>
    private static HashSet<string> Strings(SqliteConnection db, string sql, params (string, object?)[] args)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) if (!reader.IsDBNull(0)) set.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)!);
        return set;
    }
    /// <summary>
    /// Id keeps the raw database value so it can be bound back as a parameter.
    /// </summary>
    private sealed record Stamp(object Id, string? Modified, long Version);
}
