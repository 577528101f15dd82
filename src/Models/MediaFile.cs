/*
 * Models one media file as it moves through duplicate detection: identity, size and dates are
 * fixed at creation, while hashes, dimensions, duration and capture data are filled in later
 * through setters. Only the deletion mark raises PropertyChanged, so bindings refresh for that
 * flag alone. The text properties format the stored values for display, falling back to a dash or
 * the last-write time when data is missing.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace MediaDuplicateFinder.Models;

public sealed class MediaFile : INotifyPropertyChanged
{
    private bool _isMarkedForDeletion;

    public required string FullPath { get; init; }

    public required string Name { get; init; }

    public required string Extension { get; init; }

    public long Size { get; init; }

    public DateTime LastWriteTime { get; init; }

    public required string MediaType { get; init; }

    public string? SourceRoot { get; init; }

    /// <summary>
    /// Stay null until set by code that computes them.
    /// </summary>
    public string? QuickHash { get; set; }

    public string? FullHash { get; set; }

    public ulong? PerceptualHash { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    public string? VideoFingerprint { get; set; }

    public double? DurationSeconds { get; set; }

    public long? BitRate { get; set; }

    public DateTime? CaptureTime { get; set; }

    public string? CaptureTimeSource { get; set; }

    public string? CameraModel { get; set; }

    /// <summary>
    /// The only notifying property; changes to the other setters do not refresh bound views.
    /// </summary>
    public bool IsMarkedForDeletion
    {
        get => _isMarkedForDeletion;
        set
        {
            if (_isMarkedForDeletion == value)
                return;

            _isMarkedForDeletion = value;
            OnPropertyChanged();
        }
    }

    public string DirectoryPath => Path.GetDirectoryName(FullPath) ?? string.Empty;

    public string SizeText => FormatBytes(Size);

    public string LastWriteText => LastWriteTime.ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Uses the last-write time when no capture time has been set.
    /// </summary>
    public string CaptureTimeText => (CaptureTime ?? LastWriteTime).ToString("dd.MM.yyyy HH:mm");

    public string CaptureSourceText =>
        string.IsNullOrWhiteSpace(CaptureTimeSource) ? "Дата файла" : CaptureTimeSource;

    public string ResolutionText
    {
        get
        {
            // Unwraps both nullables and requires positive values; anything else shows a dash.
            if (Width is { } width && Height is { } height && width > 0 && height > 0)
                return $"{width}×{height}";

            return "—";
        }
    }

    /// <summary>
    /// Casts to long before multiplying so 50 000 × 50 000 cannot overflow int; a missing dimension
    /// makes the count 0.
    /// </summary>
    public long PixelCount => (long)(Width ?? 0) * (Height ?? 0);

    public string DurationText =>
        DurationSeconds is > 0 ? FormatDuration(DurationSeconds.Value) : "—";

    public string BitRateText
    {
        get
        {
            if (BitRate is not > 0)
                return "—";

            return FormatBitRate(BitRate.Value);
        }
    }

    private static string FormatDuration(double seconds)
    {
        var duration = TimeSpan.FromSeconds(seconds);

        if (duration.TotalHours >= 1)
            return duration.ToString(@"h\:mm\:ss");

        return duration.ToString(@"m\:ss");
    }

    /// <summary>
    /// Uses decimal steps of 1000: 2 500 000 → "2.5 Мбит/с", 1 500 → "1.5 Кбит/с", 800 → "800
    /// бит/с".
    /// </summary>
    private static string FormatBitRate(long bitsPerSecond)
    {
        if (bitsPerSecond >= 1_000_000)
            return $"{bitsPerSecond / 1_000_000.0:0.##} Мбит/с";

        if (bitsPerSecond >= 1_000)
            return $"{bitsPerSecond / 1000.0:0.#} Кбит/с";

        return $"{bitsPerSecond} бит/с";
    }

    /// <summary>
    /// Binary steps of 1024, capped at ТБ: 5 368 709 120 bytes → "5 ГБ".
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

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
