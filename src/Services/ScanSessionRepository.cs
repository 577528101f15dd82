/*
 * Opens its own connection to fingerprints.db in the local application data folder. It creates the
 * folder, the file and the scan_session_files table if they are missing, and it can remove single
 * paths from that table. The connection stays open until Dispose.
 */
using Microsoft.Data.Sqlite;

namespace MediaDuplicateFinder.Services;

/// <summary>
/// Файлы сохранённой сессии сканирования. Лежат в общей fingerprints.db, в своей таблице.
/// </summary>
public sealed class ScanSessionRepository : IDisposable
{
    private readonly SqliteConnection _connection;

    public ScanSessionRepository()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaDuplicateFinder");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "fingerprints.db");
        // ReadWriteCreate creates the database file on first use; Cache=Shared lets connections in
        // this process share one cache for it.
        _connection = new SqliteConnection($"Data Source={path};Mode=ReadWriteCreate;Cache=Shared");
        _connection.Open();

        using var command = _connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS scan_session_files (
                path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE
            );
            """;
        command.ExecuteNonQuery();
    }

    public void RemoveFile(string path)
    {
        using var command = _connection.CreateCommand();
        // Paths are compared with NOCASE, so deleting C:\A.JPG also removes a row stored as
        // c:\a.jpg.
        command.CommandText = "DELETE FROM scan_session_files WHERE path = $path;";
        command.Parameters.AddWithValue("$path", path);
        command.ExecuteNonQuery();
    }

    public void Dispose() => _connection.Dispose();
}
