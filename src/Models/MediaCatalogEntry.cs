/*
 * Catalog record for one media file with its archive date, the source of that date, camera and
 * media metadata, plus display text derived from them. ToMediaFile copies the record into a new
 * MediaFile, mapping ArchiveDate to CaptureTime and DateSource to CaptureTimeSource.
 */
using System.IO;

namespace MediaDuplicateFinder.Models;

public sealed class MediaCatalogEntry
{
    public required string FullPath { get; init; }

    public required string Name { get; init; }

    public required string Extension { get; init; }

    public required string SourceRoot { get; init; }

    public required string MediaType { get; init; }

    public long Size { get; init; }

    public DateTime LastWriteTime { get; init; }

    public DateTime ArchiveDate { get; init; }

    /// <summary>
    /// Default date-source label used when none is supplied at creation.
    /// </summary>
    public string DateSource { get; init; } = "Дата файла";

    public string? CameraModel { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public double? DurationSeconds { get; init; }

    public long? BitRate { get; init; }

    public string DirectoryPath => Path.GetDirectoryName(FullPath) ?? string.Empty;

    public string DateText => ArchiveDate.ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// The yyyy-MM key sorts as text in date order, e.g. "2023-04" before "2023-11".
    /// </summary>
    public string YearMonthKey => ArchiveDate.ToString("yyyy-MM");

    public string SizeText => FormatBytes(Size);

    /// <summary>
    /// Both dimensions must be set and positive; otherwise a dash is shown.
    /// </summary>
    public string ResolutionText =>
        Width is > 0 && Height is > 0 ? $"{Width}×{Height}" : "—";

    /// <summary>
    /// Under an hour uses m:ss (75 s → 1:15); an hour or more uses h:mm:ss (3725 s → 1:02:05);
    /// missing or zero duration shows a dash.
    /// </summary>
    public string DurationText =>
        DurationSeconds is > 0
            ? TimeSpan.FromSeconds(DurationSeconds.Value).TotalHours >= 1
                ? TimeSpan.FromSeconds(DurationSeconds.Value).ToString(@"h\:mm\:ss")
                : TimeSpan.FromSeconds(DurationSeconds.Value).ToString(@"m\:ss")
            : "—";

    /// <summary>
    /// The new MediaFile starts with no hashes and no deletion mark; only catalog fields are
    /// carried over.
    /// </summary>
    public MediaFile ToMediaFile()
    {
        return new MediaFile
        {
            FullPath = FullPath,
            Name = Name,
            Extension = Extension,
            SourceRoot = SourceRoot,
            Size = Size,
            LastWriteTime = LastWriteTime,
            MediaType = MediaType,
            CaptureTime = ArchiveDate,
            CaptureTimeSource = DateSource,
            CameraModel = CameraModel,
            Width = Width,
            Height = Height,
            DurationSeconds = DurationSeconds,
            BitRate = BitRate
        };
    }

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
