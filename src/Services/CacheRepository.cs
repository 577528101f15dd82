/*
 * Stores file fingerprints and a scan inventory in a SQLite database in the same local application
 * data folder the logger uses, over one connection opened in the constructor and held until
 * Dispose. file_cache holds hashes and media properties per path; scan_inventory records which
 * files were seen under each scan root. GetCurrent returns a row only when path, size and UTC
 * write ticks all match, and Upsert writes a full row back. The inventory is read per root and
 * updated in batched transactions, and paths compare case-insensitively both in SQL and in the
 * returned dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using MediaDuplicateFinder.Models;

namespace MediaDuplicateFinder.Services;

/// <summary>
/// Постоянный кэш хешей. Файл сравниваем по пути, размеру и дате изменения:
/// если всё совпало, повторное чтение тяжелого контента не нужно.
/// </summary>
public sealed class CacheRepository : IDisposable
{
    /// <summary>
    /// Opened once in the constructor and shared by every method; commands are created per call.
    /// </summary>
    private readonly SqliteConnection _connection;

    public string DatabasePath { get; }

    public CacheRepository()
    {
        var appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaDuplicateFinder");
        // The data folder is created before opening, since SQLite creates the database file but
        // not missing directories.
        Directory.CreateDirectory(appFolder);
        DatabasePath = Path.Combine(appFolder, "fingerprints.db");
        // ReadWriteCreate creates the database file on first run; the constructor throws if
        // opening or schema setup fails.
        _connection = new SqliteConnection($"Data Source={DatabasePath};Mode=ReadWriteCreate;Cache=Shared");
        _connection.Open();
        InitializeSchema();
    }

    private void InitializeSchema()
    {
        using var create = _connection.CreateCommand();
        // COLLATE NOCASE on path makes the primary key and lookups case-insensitive, so two
        // spellings of one path share a row; the source_root index serves the per-root filter in
        // LoadInventory.
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS file_cache (
                path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                size INTEGER NOT NULL,
                last_write_utc_ticks INTEGER NOT NULL,
                quick_hash TEXT NULL,
                full_hash TEXT NULL,
                perceptual_hash TEXT NULL,
                width INTEGER NULL,
                height INTEGER NULL,
                video_fingerprint TEXT NULL,
                duration_seconds REAL NULL,
                bitrate INTEGER NULL,
                updated_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_file_cache_size ON file_cache(size);

            CREATE TABLE IF NOT EXISTS scan_inventory (
                path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                source_root TEXT NOT NULL COLLATE NOCASE,
                size INTEGER NOT NULL,
                last_write_utc_ticks INTEGER NOT NULL,
                updated_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_scan_inventory_source_root ON scan_inventory(source_root);
            """;
        create.ExecuteNonQuery();

        // CREATE TABLE IF NOT EXISTS leaves an existing file_cache unchanged, so these columns are
        // added separately when an existing table lacks them.
        EnsureColumn("video_fingerprint", "TEXT NULL");
        EnsureColumn("duration_seconds", "REAL NULL");
        EnsureColumn("bitrate", "INTEGER NULL");
    }

    private void EnsureColumn(string name, string definition)
    {
        using var check = _connection.CreateCommand();
        check.CommandText = "PRAGMA table_info(file_cache);";
        using var reader = check.ExecuteReader();
        var exists = false;
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), name, StringComparison.OrdinalIgnoreCase))
            {
                exists = true;
                break;
            }
        }
        // The reader is closed before ALTER TABLE so no statement is still active on the
        // connection while the schema changes.
        reader.Close();
        if (exists) return;
        using var add = _connection.CreateCommand();
        add.CommandText = $"ALTER TABLE file_cache ADD COLUMN {name} {definition};";
        add.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads the entire cache without checking size or write time; callers must compare those
    /// against the file on disk before trusting a stored hash.
    /// </summary>
    public Dictionary<string, CachedFileFingerprint> LoadAllFingerprints()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT path, size, last_write_utc_ticks, quick_hash, full_hash,
                   perceptual_hash, width, height, video_fingerprint,
                   duration_seconds, bitrate
            FROM file_cache;
            """;
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, CachedFileFingerprint>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var item = new CachedFileFingerprint
            {
                Path = reader.GetString(0),
                Size = reader.GetInt64(1),
                LastWriteUtcTicks = reader.GetInt64(2),
                QuickHash = reader.IsDBNull(3) ? null : reader.GetString(3),
                FullHash = reader.IsDBNull(4) ? null : reader.GetString(4),
                PerceptualHash = reader.IsDBNull(5) ? null : reader.GetString(5),
                Width = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                Height = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                VideoFingerprint = reader.IsDBNull(8) ? null : reader.GetString(8),
                DurationSeconds = reader.IsDBNull(9) ? null : reader.GetDouble(9),
                BitRate = reader.IsDBNull(10) ? null : reader.GetInt64(10)
            };
            // The case-insensitive comparer lets callers look up a path regardless of letter case;
            // if two rows differ only in case, the later one read wins.
            result[item.Path] = item;
        }
        return result;
    }

    /// <summary>
    /// Returns inventory rows whose source_root equals one of the given roots, keyed by path. Blank
    /// roots are dropped and duplicates removed case-insensitively, and an empty list returns an
    /// empty dictionary without querying.
    /// </summary>
    public Dictionary<string, ScanInventoryEntry> LoadInventory(IEnumerable<string> roots)
    {
        var rootList = roots.Where(root => !string.IsNullOrWhiteSpace(root)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var result = new Dictionary<string, ScanInventoryEntry>(StringComparer.OrdinalIgnoreCase);
        if (rootList.Count == 0) return result;

        using var command = _connection.CreateCommand();
        var parameters = new List<string>(rootList.Count);
        // One named parameter per root builds the IN list: roots C:\A, c:\a and a blank entry
        // reduce to one root, giving IN ($root0).
        for (var index = 0; index < rootList.Count; index++)
        {
            var name = $"$root{index}";
            parameters.Add(name);
            command.Parameters.AddWithValue(name, rootList[index]);
        }

        command.CommandText = """
            SELECT path, source_root, size, last_write_utc_ticks
            FROM scan_inventory
            WHERE source_root IN (
            """ + string.Join(",", parameters) + ");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var item = new ScanInventoryEntry
            {
                Path = reader.GetString(0),
                SourceRoot = reader.GetString(1),
                Size = reader.GetInt64(2),
                LastWriteUtcTicks = reader.GetInt64(3)
            };
            result[item.Path] = item;
        }
        return result;
    }

    public void ApplyInventoryChanges(IEnumerable<MediaFile> upserts, IEnumerable<string> deletedPaths)
    {
        // Duplicate paths are collapsed case-insensitively, keeping the last occurrence, so each
        // path is written once with its latest values.
        var files = upserts
            .GroupBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToList();
        var deleted = deletedPaths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Nothing to do when both lists are empty after filtering, so no transaction is opened.
        if (files.Count == 0 && deleted.Count == 0) return;

        // Deletes and upserts share one transaction; if anything throws before Commit, disposing
        // the transaction rolls everything back. Deletes run first, so a path present in both
        // lists ends up stored.
        using var transaction = _connection.BeginTransaction();
        using var delete = _connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM scan_inventory WHERE path = $path;";
        var deletePath = delete.Parameters.Add("$path", SqliteType.Text);
        foreach (var deletedPath in deleted)
        {
            deletePath.Value = deletedPath;
            delete.ExecuteNonQuery();
        }

        using var upsert = _connection.CreateCommand();
        upsert.Transaction = transaction;
        upsert.CommandText = """
            INSERT INTO scan_inventory (path, source_root, size, last_write_utc_ticks, updated_utc)
            VALUES ($path, $root, $size, $ticks, $updated)
            ON CONFLICT(path) DO UPDATE SET
                source_root = excluded.source_root,
                size = excluded.size,
                last_write_utc_ticks = excluded.last_write_utc_ticks,
                updated_utc = excluded.updated_utc;
            """;
        var path = upsert.Parameters.Add("$path", SqliteType.Text);
        var root = upsert.Parameters.Add("$root", SqliteType.Text);
        var size = upsert.Parameters.Add("$size", SqliteType.Integer);
        var ticks = upsert.Parameters.Add("$ticks", SqliteType.Integer);
        var updated = upsert.Parameters.Add("$updated", SqliteType.Text);
        // Computed once, so every row in the batch gets the same update stamp in round-trip ISO
        // 8601 form.
        var updatedText = DateTime.UtcNow.ToString("O");
        foreach (var file in files)
        {
            path.Value = file.FullPath;
            // source_root is NOT NULL, so a missing root is stored as an empty string.
            root.Value = file.SourceRoot ?? string.Empty;
            size.Value = file.Size;
            // Converted to UTC ticks, the same form GetCurrent compares against.
            ticks.Value = file.LastWriteTime.ToUniversalTime().Ticks;
            updated.Value = updatedText;
            upsert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Returns the cached row only when path, size and UTC write ticks all match exactly; a file
    /// rewritten with the same size but a new write time yields null, signalling the caller to
    /// recompute.
    /// </summary>
    public CachedFileFingerprint? GetCurrent(string path, long size, long lastWriteUtcTicks)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT path, size, last_write_utc_ticks, quick_hash, full_hash,
                   perceptual_hash, width, height, video_fingerprint,
                   duration_seconds, bitrate
            FROM file_cache
            WHERE path = $path AND size = $size AND last_write_utc_ticks = $ticks
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$size", size);
        command.Parameters.AddWithValue("$ticks", lastWriteUtcTicks);

        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return new CachedFileFingerprint
        {
            Path = reader.GetString(0),
            Size = reader.GetInt64(1),
            LastWriteUtcTicks = reader.GetInt64(2),
            QuickHash = reader.IsDBNull(3) ? null : reader.GetString(3),
            FullHash = reader.IsDBNull(4) ? null : reader.GetString(4),
            PerceptualHash = reader.IsDBNull(5) ? null : reader.GetString(5),
            Width = reader.IsDBNull(6) ? null : reader.GetInt32(6),
            Height = reader.IsDBNull(7) ? null : reader.GetInt32(7),
            VideoFingerprint = reader.IsDBNull(8) ? null : reader.GetString(8),
            DurationSeconds = reader.IsDBNull(9) ? null : reader.GetDouble(9),
            BitRate = reader.IsDBNull(10) ? null : reader.GetInt64(10)
        };
    }

    /// <summary>
    /// Inserts or fully overwrites the row for the file's path; every column is replaced, so a null
    /// hash on the MediaFile clears a previously stored one. Runs outside any explicit transaction,
    /// so each call commits on its own.
    /// </summary>
    public void Upsert(MediaFile file)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            INSERT INTO file_cache (
                path, size, last_write_utc_ticks, quick_hash, full_hash,
                perceptual_hash, width, height, video_fingerprint,
                duration_seconds, bitrate, updated_utc
            )
            VALUES (
                $path, $size, $ticks, $quick, $full,
                $perceptual, $width, $height, $video,
                $duration, $bitrate, $updated
            )
            ON CONFLICT(path) DO UPDATE SET
                size = excluded.size,
                last_write_utc_ticks = excluded.last_write_utc_ticks,
                quick_hash = excluded.quick_hash,
                full_hash = excluded.full_hash,
                perceptual_hash = excluded.perceptual_hash,
                width = excluded.width,
                height = excluded.height,
                video_fingerprint = excluded.video_fingerprint,
                duration_seconds = excluded.duration_seconds,
                bitrate = excluded.bitrate,
                updated_utc = excluded.updated_utc;
            """;
        command.Parameters.AddWithValue("$path", file.FullPath);
        command.Parameters.AddWithValue("$size", file.Size);
        command.Parameters.AddWithValue("$ticks", file.LastWriteTime.ToUniversalTime().Ticks);
        command.Parameters.AddWithValue("$quick", (object?)file.QuickHash ?? DBNull.Value);
        command.Parameters.AddWithValue("$full", (object?)file.FullHash ?? DBNull.Value);
        // The perceptual hash is stored as 16 zero-padded uppercase hex digits, so 0x1A becomes
        // 000000000000001A; LoadAllFingerprints and GetCurrent return it as that text.
        command.Parameters.AddWithValue("$perceptual", file.PerceptualHash.HasValue ? file.PerceptualHash.Value.ToString("X16") : DBNull.Value);
        command.Parameters.AddWithValue("$width", (object?)file.Width ?? DBNull.Value);
        command.Parameters.AddWithValue("$height", (object?)file.Height ?? DBNull.Value);
        command.Parameters.AddWithValue("$video", (object?)file.VideoFingerprint ?? DBNull.Value);
        command.Parameters.AddWithValue("$duration", (object?)file.DurationSeconds ?? DBNull.Value);
        command.Parameters.AddWithValue("$bitrate", (object?)file.BitRate ?? DBNull.Value);
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    public void Remove(string path)
    {
        RemoveMany(new[] { path });
    }

    /// <summary>
    /// Deletes cache rows only and leaves scan_inventory untouched. Blank paths are skipped and
    /// duplicates removed case-insensitively, then one transaction deletes them one by one, reusing
    /// a single parameter.
    /// </summary>
    public void RemoveMany(IEnumerable<string> paths)
    {
        var pathList = paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (pathList.Count == 0) return;

        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM file_cache WHERE path = $path;";
        var parameter = command.Parameters.Add("$path", SqliteType.Text);
        foreach (var path in pathList)
        {
            parameter.Value = path;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void ClearAll()
    {
        // Both tables are emptied in one batch, then VACUUM runs as a separate command to shrink
        // the database file, since SQLite does not allow VACUUM inside a transaction.
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM file_cache; DELETE FROM scan_inventory;";
            command.ExecuteNonQuery();
        }

        using var vacuum = _connection.CreateCommand();
        vacuum.CommandText = "VACUUM;";
        vacuum.ExecuteNonQuery();
    }

    public long GetDatabaseSizeBytes()
    {
        try
        {
            // Reports the size of the main database file only, or 0 when it is missing or cannot
            // be read.
            return File.Exists(DatabasePath) ? new FileInfo(DatabasePath).Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    public void Dispose()
    {
        _connection.Dispose();
    }
}
