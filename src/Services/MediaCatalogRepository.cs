/*
 * Keeps a per-user SQLite catalog of archive media files, with one row per path. A scan can reuse
 * the stored metadata of a file whose size and UTC write time have not changed, and the whole
 * archive can be listed by date. The constructor opens one connection that every method shares and
 * creates the table if it is missing. GetCurrent and LoadAll map rows through ReadEntry, whose
 * column ordinals depend on both SELECT lists keeping the same order. The batch writers each wrap
 * their statements in one transaction, so a failure before Commit leaves the table as it was.
 */
using System.Data;
using MediaDuplicateFinder.Models;
using Microsoft.Data.Sqlite;

namespace MediaDuplicateFinder.Services;

/// <summary>
/// Owns the connection for its whole lifetime; disposing the repository closes it.
/// </summary>
public sealed class MediaCatalogRepository : IDisposable
{
    /// <summary>
    /// Opened in the constructor and kept open; every command and transaction below runs on this
    /// one connection.
    /// </summary>
    private readonly SqliteConnection _connection;

    public MediaCatalogRepository()
    {
        // The database lives in a MediaDuplicateFinder folder under the user's local application
        // data, and CreateDirectory does nothing when that folder already exists, so this can run
        // on every start.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var directory = Path.Combine(localAppData, "MediaDuplicateFinder");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "fingerprints.db");
        // ReadWriteCreate makes SQLite create fingerprints.db when it is missing, and Cache=Shared
        // lets connections to the same file share one cache.
        _connection = new SqliteConnection($"Data Source={path};Mode=ReadWriteCreate;Cache=Shared");
        _connection.Open();
        // Runs after Open because the schema command needs the live connection.
        InitializeSchema();
    }

    private void InitializeSchema()
    {
        using var command = _connection.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this against an existing database leaves
        // the table, its rows and its indexes as they are. path is the primary key with NOCASE
        // collation, so two paths that differ only in letter case name one row. Times are .NET
        // tick counts in INTEGER columns, and updated_utc is round-trip text. The archive-time
        // index serves the ordering in LoadAll, and the source-root index serves the per-root
        // delete in ReplaceRoots.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS media_catalog (
    path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
    source_root TEXT NOT NULL COLLATE NOCASE,
    name TEXT NOT NULL,
    extension TEXT NOT NULL,
    media_type TEXT NOT NULL,
    size INTEGER NOT NULL,
    last_write_utc_ticks INTEGER NOT NULL,
    archive_time_ticks INTEGER NOT NULL,
    date_source TEXT NOT NULL,
    camera_model TEXT NULL,
    width INTEGER NULL,
    height INTEGER NULL,
    duration_seconds REAL NULL,
    bitrate INTEGER NULL,
    updated_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_media_catalog_archive_time ON media_catalog(archive_time_ticks);
CREATE INDEX IF NOT EXISTS ix_media_catalog_source_root ON media_catalog(source_root);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the stored row only while it still describes the same file: path (compared
    /// case-insensitively through the column collation), size and write ticks must all match.
    /// Callers must pass UTC ticks, because the writers store
    /// LastWriteTime.ToUniversalTime().Ticks. Example: a file rewritten at the same size but with a
    /// new write time gets null back, so the caller treats it as not yet catalogued.
    /// </summary>
    public MediaCatalogEntry? GetCurrent(string path, long size, long lastWriteUtcTicks)
    {
        using var command = _connection.CreateCommand();
        // This column order must match the ordinals that ReadEntry reads.
        command.CommandText = """
SELECT path, source_root, name, extension, media_type, size,
       last_write_utc_ticks, archive_time_ticks, date_source,
       camera_model, width, height, duration_seconds, bitrate
FROM media_catalog
WHERE path = $path AND size = $size AND last_write_utc_ticks = $ticks
LIMIT 1;
""";
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$size", size);
        command.Parameters.AddWithValue("$ticks", lastWriteUtcTicks);
        using var reader = command.ExecuteReader();
        // A new path or a changed file gives null; the primary key means at most one row can
        // match.
        return reader.Read() ? ReadEntry(reader) : null;
    }

    /// <summary>
    /// Loads the whole catalog into memory, newest archive time first, with equal times ordered by
    /// name ignoring case.
    /// </summary>
    public IReadOnlyList<MediaCatalogEntry> LoadAll()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT path, source_root, name, extension, media_type, size,
       last_write_utc_ticks, archive_time_ticks, date_source,
       camera_model, width, height, duration_seconds, bitrate
FROM media_catalog
ORDER BY archive_time_ticks DESC, name COLLATE NOCASE;
""";
        using var reader = command.ExecuteReader();
        var result = new List<MediaCatalogEntry>();
        while (reader.Read())
            result.Add(ReadEntry(reader));
        return result;
    }

    /// <summary>
    /// Makes the catalog for the given roots mirror the given files. It deletes every row of each
    /// root, then inserts or updates each archive file, all in one transaction, so an exception
    /// before Commit rolls back the deletes too and the old rows stay.
    /// </summary>
    public void ReplaceRoots(IEnumerable<string> roots, IEnumerable<MediaFile> files)
    {
        using var transaction = _connection.BeginTransaction();
        // Blank roots are skipped, and roots that differ only in case collapse to one delete; for
        // example "D:\Photos", "d:\photos" and " " produce a single DELETE. The SQL match is also
        // case-insensitive through the source_root collation.
        foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM media_catalog WHERE source_root = $root;";
            delete.Parameters.AddWithValue("$root", root);
            delete.ExecuteNonQuery();
        }

        // Files that SupportedMedia.IsArchiveMedia rejects are not stored. A path that already has
        // a row, even under another root, updates that row through ON CONFLICT and moves it to
        // this file's root.
        foreach (var file in files.Where(f => SupportedMedia.IsArchiveMedia(f.FullPath)))
        {
            // The archive time is the capture time when known and the write time otherwise. It is
            // stored as ticks without conversion to UTC, and ReadEntry reads it back with
            // Unspecified kind.
            var archiveTime = file.CaptureTime ?? file.LastWriteTime;
            // A blank capture-time source is replaced by the fixed file-date label, because
            // date_source is NOT NULL.
            var source = string.IsNullOrWhiteSpace(file.CaptureTimeSource) ? "Дата файла" : file.CaptureTimeSource!;
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO media_catalog (
    path, source_root, name, extension, media_type, size,
    last_write_utc_ticks, archive_time_ticks, date_source,
    camera_model, width, height, duration_seconds, bitrate, updated_utc
) VALUES (
    $path, $root, $name, $extension, $mediaType, $size,
    $lastWrite, $archiveTime, $dateSource,
    $camera, $width, $height, $duration, $bitrate, $updated
)
ON CONFLICT(path) DO UPDATE SET
    source_root = excluded.source_root,
    name = excluded.name,
    extension = excluded.extension,
    media_type = excluded.media_type,
    size = excluded.size,
    last_write_utc_ticks = excluded.last_write_utc_ticks,
    archive_time_ticks = excluded.archive_time_ticks,
    date_source = excluded.date_source,
    camera_model = excluded.camera_model,
    width = excluded.width,
    height = excluded.height,
    duration_seconds = excluded.duration_seconds,
    bitrate = excluded.bitrate,
    updated_utc = excluded.updated_utc;
""";
            command.Parameters.AddWithValue("$path", file.FullPath);
            // A null root is stored as an empty string to satisfy the NOT NULL column.
            command.Parameters.AddWithValue("$root", file.SourceRoot ?? string.Empty);
            command.Parameters.AddWithValue("$name", file.Name);
            command.Parameters.AddWithValue("$extension", file.Extension);
            command.Parameters.AddWithValue("$mediaType", file.MediaType);
            command.Parameters.AddWithValue("$size", file.Size);
            // Stored as UTC ticks so that GetCurrent lookups with UTC ticks match it.
            command.Parameters.AddWithValue("$lastWrite", file.LastWriteTime.ToUniversalTime().Ticks);
            command.Parameters.AddWithValue("$archiveTime", archiveTime.Ticks);
            command.Parameters.AddWithValue("$dateSource", source);
            // Absent optional metadata is bound as DBNull, so the column receives SQL NULL.
            command.Parameters.AddWithValue("$camera", (object?)file.CameraModel ?? DBNull.Value);
            command.Parameters.AddWithValue("$width", (object?)file.Width ?? DBNull.Value);
            command.Parameters.AddWithValue("$height", (object?)file.Height ?? DBNull.Value);
            command.Parameters.AddWithValue("$duration", (object?)file.DurationSeconds ?? DBNull.Value);
            command.Parameters.AddWithValue("$bitrate", (object?)file.BitRate ?? DBNull.Value);
            // Each row gets its own current UTC time in round-trip ("O") text.
            command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        // Leaving the method by exception disposes the transaction without this Commit, so nothing
        // is written.
        transaction.Commit();
    }

    /// <summary>
    /// Inserts or updates a batch without deleting anything, so rows for files outside the batch
    /// remain. Non-archive files are dropped first, and an empty batch returns before any
    /// transaction is opened.
    /// </summary>
    public void UpsertMany(IEnumerable<MediaFile> files)
    {
        var items = files.Where(f => SupportedMedia.IsArchiveMedia(f.FullPath)).ToList();
        if (items.Count == 0) return;

        using var transaction = _connection.BeginTransaction();
        // One command is built once and executed again for each file with new parameter values,
        // rather than rebuilding the SQL and parameters for every row.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO media_catalog (
    path, source_root, name, extension, media_type, size,
    last_write_utc_ticks, archive_time_ticks, date_source,
    camera_model, width, height, duration_seconds, bitrate, updated_utc
) VALUES (
    $path, $root, $name, $extension, $mediaType, $size,
    $lastWrite, $archiveTime, $dateSource,
    $camera, $width, $height, $duration, $bitrate, $updated
)
ON CONFLICT(path) DO UPDATE SET
    source_root = excluded.source_root,
    name = excluded.name,
    extension = excluded.extension,
    media_type = excluded.media_type,
    size = excluded.size,
    last_write_utc_ticks = excluded.last_write_utc_ticks,
    archive_time_ticks = excluded.archive_time_ticks,
    date_source = excluded.date_source,
    camera_model = excluded.camera_model,
    width = excluded.width,
    height = excluded.height,
    duration_seconds = excluded.duration_seconds,
    bitrate = excluded.bitrate,
    updated_utc = excluded.updated_utc;
""";
        // The parameters are created with their types here because their values are assigned
        // later, inside the loop.
        var path = command.Parameters.Add("$path", SqliteType.Text);
        var root = command.Parameters.Add("$root", SqliteType.Text);
        var name = command.Parameters.Add("$name", SqliteType.Text);
        var extension = command.Parameters.Add("$extension", SqliteType.Text);
        var mediaType = command.Parameters.Add("$mediaType", SqliteType.Text);
        var size = command.Parameters.Add("$size", SqliteType.Integer);
        var lastWrite = command.Parameters.Add("$lastWrite", SqliteType.Integer);
        var archiveTime = command.Parameters.Add("$archiveTime", SqliteType.Integer);
        var dateSource = command.Parameters.Add("$dateSource", SqliteType.Text);
        var camera = command.Parameters.Add("$camera", SqliteType.Text);
        var width = command.Parameters.Add("$width", SqliteType.Integer);
        var height = command.Parameters.Add("$height", SqliteType.Integer);
        var duration = command.Parameters.Add("$duration", SqliteType.Real);
        var bitrate = command.Parameters.Add("$bitrate", SqliteType.Integer);
        var updated = command.Parameters.Add("$updated", SqliteType.Text);

        // Taken once, so every row in this batch gets the same updated_utc.
        var updatedText = DateTime.UtcNow.ToString("O");
        foreach (var file in items)
        {
            // Same fallbacks as ReplaceRoots: the write time when there is no capture time, and
            // the file-date label when there is no source.
            var archiveValue = file.CaptureTime ?? file.LastWriteTime;
            var source = string.IsNullOrWhiteSpace(file.CaptureTimeSource) ? "Дата файла" : file.CaptureTimeSource!;
            path.Value = file.FullPath;
            root.Value = file.SourceRoot ?? string.Empty;
            name.Value = file.Name;
            extension.Value = file.Extension;
            mediaType.Value = file.MediaType;
            size.Value = file.Size;
            lastWrite.Value = file.LastWriteTime.ToUniversalTime().Ticks;
            archiveTime.Value = archiveValue.Ticks;
            dateSource.Value = source;
            camera.Value = (object?)file.CameraModel ?? DBNull.Value;
            width.Value = (object?)file.Width ?? DBNull.Value;
            height.Value = (object?)file.Height ?? DBNull.Value;
            duration.Value = (object?)file.DurationSeconds ?? DBNull.Value;
            bitrate.Value = (object?)file.BitRate ?? DBNull.Value;
            updated.Value = updatedText;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Writes one entry outside any transaction and uses its ArchiveDate and DateSource as given
    /// instead of deriving them from capture data; a null SourceRoot becomes an empty string.
    /// </summary>
    public void Upsert(MediaCatalogEntry entry)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
INSERT INTO media_catalog (
    path, source_root, name, extension, media_type, size,
    last_write_utc_ticks, archive_time_ticks, date_source,
    camera_model, width, height, duration_seconds, bitrate, updated_utc
) VALUES (
    $path, $root, $name, $extension, $mediaType, $size,
    $lastWrite, $archiveTime, $dateSource,
    $camera, $width, $height, $duration, $bitrate, $updated
)
ON CONFLICT(path) DO UPDATE SET
    source_root = excluded.source_root,
    name = excluded.name,
    extension = excluded.extension,
    media_type = excluded.media_type,
    size = excluded.size,
    last_write_utc_ticks = excluded.last_write_utc_ticks,
    archive_time_ticks = excluded.archive_time_ticks,
    date_source = excluded.date_source,
    camera_model = excluded.camera_model,
    width = excluded.width,
    height = excluded.height,
    duration_seconds = excluded.duration_seconds,
    bitrate = excluded.bitrate,
    updated_utc = excluded.updated_utc;
""";
        command.Parameters.AddWithValue("$path", entry.FullPath);
        command.Parameters.AddWithValue("$root", entry.SourceRoot ?? string.Empty);
        command.Parameters.AddWithValue("$name", entry.Name);
        command.Parameters.AddWithValue("$extension", entry.Extension);
        command.Parameters.AddWithValue("$mediaType", entry.MediaType);
        command.Parameters.AddWithValue("$size", entry.Size);
        command.Parameters.AddWithValue("$lastWrite", entry.LastWriteTime.ToUniversalTime().Ticks);
        command.Parameters.AddWithValue("$archiveTime", entry.ArchiveDate.Ticks);
        command.Parameters.AddWithValue("$dateSource", entry.DateSource);
        command.Parameters.AddWithValue("$camera", (object?)entry.CameraModel ?? DBNull.Value);
        command.Parameters.AddWithValue("$width", (object?)entry.Width ?? DBNull.Value);
        command.Parameters.AddWithValue("$height", (object?)entry.Height ?? DBNull.Value);
        command.Parameters.AddWithValue("$duration", (object?)entry.DurationSeconds ?? DBNull.Value);
        command.Parameters.AddWithValue("$bitrate", (object?)entry.BitRate ?? DBNull.Value);
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Changes only the archive time, date source and update time of rows that already exist; an
    /// entry whose path has no row matches nothing and is skipped without error. Size and write
    /// ticks stay as stored, so GetCurrent still matches these rows.
    /// </summary>
    public void UpdateArchiveDates(IEnumerable<MediaCatalogEntry> entries)
    {
        var items = entries.ToList();
        if (items.Count == 0) return;

        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE media_catalog
SET archive_time_ticks = $archiveTime,
    date_source = $dateSource,
    updated_utc = $updated
WHERE path = $path;
""";
        var path = command.Parameters.Add("$path", SqliteType.Text);
        var archiveTime = command.Parameters.Add("$archiveTime", SqliteType.Integer);
        var dateSource = command.Parameters.Add("$dateSource", SqliteType.Text);
        var updated = command.Parameters.Add("$updated", SqliteType.Text);
        // One timestamp is shared by the whole batch.
        var updatedValue = DateTime.UtcNow.ToString("O");
        foreach (var entry in items)
        {
            path.Value = entry.FullPath;
            archiveTime.Value = entry.ArchiveDate.Ticks;
            dateSource.Value = entry.DateSource;
            updated.Value = updatedValue;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Wraps the single path in a collection so it gets the same filtering and transaction as
    /// RemoveMany; a blank path deletes nothing.
    /// </summary>
    public void Remove(string path) => RemoveMany([path]);

    public void RemoveMany(IEnumerable<string> paths)
    {
        // Blank paths are dropped and case-only duplicates removed, the SQL match is
        // case-insensitive through the path collation, and an empty list returns without starting
        // a transaction.
        var items = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (items.Count == 0) return;
        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM media_catalog WHERE path = $path;";
        var path = command.Parameters.Add("$path", SqliteType.Text);
        foreach (var item in items)
        {
            path.Value = item;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Deletes every row in one statement, without a transaction; the table and its indexes remain.
    /// </summary>
    public void ClearAll()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "DELETE FROM media_catalog;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps a row from either SELECT by ordinal and checks nullable columns with IsDBNull before
    /// reading them. The write time comes back as local time, while the archive ticks, which were
    /// stored unconverted, come back with Unspecified kind.
    /// </summary>
    private static MediaCatalogEntry ReadEntry(SqliteDataReader reader)
    {
        // Stored as UTC, so ticks for 10:00 UTC become 13:00 on a machine at UTC+3 after
        // ToLocalTime.
        var lastWriteTicks = reader.GetInt64(6);
        var archiveTicks = reader.GetInt64(7);
        return new MediaCatalogEntry
        {
            FullPath = reader.GetString(0),
            SourceRoot = reader.GetString(1),
            Name = reader.GetString(2),
            Extension = reader.GetString(3),
            MediaType = reader.GetString(4),
            Size = reader.GetInt64(5),
            LastWriteTime = new DateTime(lastWriteTicks, DateTimeKind.Utc).ToLocalTime(),
            ArchiveDate = new DateTime(archiveTicks, DateTimeKind.Unspecified),
            DateSource = reader.GetString(8),
            CameraModel = reader.IsDBNull(9) ? null : reader.GetString(9),
            Width = reader.IsDBNull(10) ? null : reader.GetInt32(10),
            Height = reader.IsDBNull(11) ? null : reader.GetInt32(11),
            DurationSeconds = reader.IsDBNull(12) ? null : reader.GetDouble(12),
            BitRate = reader.IsDBNull(13) ? null : reader.GetInt64(13)
        };
    }

    /// <summary>
    /// Closes the shared connection, after which no method can run.
    /// </summary>
    public void Dispose() => _connection.Dispose();
}
