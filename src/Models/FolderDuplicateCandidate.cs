/*
 * Describes a directory whose files match files kept elsewhere, summing the matches' count and
 * source-file bytes for display, and reports the outcome of deleting such matches. Sums are
 * recomputed on every access.
 */
namespace MediaDuplicateFinder.Models;

public sealed class FolderDuplicateCandidate
{
    public required string DirectoryPath { get; init; }

    public required IReadOnlyList<FolderDuplicateFileMatch> Matches { get; init; }

    public int MatchCount => Matches.Count;

    /// <summary>
    /// Only each match's SourceFile size counts; the kept files do not add to the total.
    /// </summary>
    public long MatchBytes => Matches.Sum(m => m.SourceFile.Size);

    public string MatchCountText => $"{MatchCount:N0} файлов";

    public string MatchBytesText => FormatBytes(MatchBytes);

    /// <summary>
    /// Steps by 1024 per unit: 2048 bytes → "2 КБ".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
        double value = bytes;
        var i = 0;

        while (value >= 1024 && i < units.Length - 1)
        {
            value /= 1024;
            i++;
        }

        return $"{value:0.##} {units[i]}";
    }
}

/// <summary>
/// Deleted, failed and skipped files are listed separately; DeletedBytes sums only the files
/// actually deleted.
/// </summary>
public sealed class FolderDuplicateDeletionResult
{
    public bool Cancelled { get; init; }

    public required IReadOnlyList<MediaFile> DeletedFiles { get; init; }

    public required IReadOnlyList<string> Errors { get; init; }

    public required IReadOnlyList<string> SkippedFiles { get; init; }

    public int DeletedCount => DeletedFiles.Count;

    public long DeletedBytes => DeletedFiles.Sum(file => file.Size);
}
