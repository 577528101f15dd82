/*
 * Holds one set of media files that share a hash and exposes their size, wasted space, title and
 * thumbnail state for WPF binding. The Files init accessor moves the collection-changed handler
 * from the default empty collection to the supplied one, so adding or removing files raises change
 * notifications for the derived figures. Thumbnail, load-attempt and loading flags are set from
 * outside through IThumbnailMediaGroup and raise PropertyChanged only when their value changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MediaDuplicateFinder.Services;

namespace MediaDuplicateFinder.Models;

public sealed class DuplicateGroup : INotifyPropertyChanged, IThumbnailMediaGroup
{
    private ImageSource? _thumbnail;
    private bool _thumbnailLoadAttempted;
    private bool _isThumbnailLoading;
    private ObservableCollection<MediaFile> _files = new();

    public required string Hash { get; init; }

    public required ObservableCollection<MediaFile> Files
    {
        get => _files;
        init
        {
            // Unhooks the default empty collection first so it keeps no handler pointing back at
            // this group once replaced.
            _files.CollectionChanged -= Files_CollectionChanged;
            _files = value;
            _files.CollectionChanged += Files_CollectionChanged;
        }
    }

    public int Count => Files.Count;

    /// <summary>
    /// The first file's size stands for the whole group; an empty group reports 0 rather than
    /// throwing on Files[0].
    /// </summary>
    public long FileSize => Files.Count == 0 ? 0 : Files[0].Size;

    /// <summary>
    /// Every copy beyond the first counts as wasted: 3 files of 2 МБ give (3 − 1) × 2 МБ = 4 МБ;
    /// Math.Max keeps the multiplier at 0 for an empty group.
    /// </summary>
    public long WastedBytes => Math.Max(0, Files.Count - 1) * FileSize;

    public string FileSizeText => FormatBytes(FileSize);

    public string WastedText => FormatBytes(WastedBytes);

    public string Title
    {
        get
        {
            // An empty group falls back to a generic label instead of a file name.
            var name = Files.FirstOrDefault()?.Name ?? "Группа";

            return $"{name} — {Count} шт.";
        }
    }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            if (!ReferenceEquals(_thumbnail, value))
            {
                _thumbnail = value;
                OnPropertyChanged();
            }
        }
    }

    public bool ThumbnailLoadAttempted
    {
        get => _thumbnailLoadAttempted;
        set
        {
            if (_thumbnailLoadAttempted != value)
            {
                _thumbnailLoadAttempted = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsThumbnailLoading
    {
        get => _isThumbnailLoading;
        set
        {
            if (_isThumbnailLoading != value)
            {
                _isThumbnailLoading = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The kind label is judged from the first file's path only; an empty group passes null and
    /// gets the generic label.
    /// </summary>
    public string ThumbnailKindText => KindText(Files.FirstOrDefault()?.FullPath);

    /// <summary>
    /// Each property derived from the collection is renamed here so bindings recompute it after any
    /// add, remove or replace.
    /// </summary>
    private void Files_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(FileSize));
        OnPropertyChanged(nameof(WastedBytes));
        OnPropertyChanged(nameof(FileSizeText));
        OnPropertyChanged(nameof(WastedText));
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the largest unit is reached: 1 572 864
    /// bytes → 1536 КБ → 1.5 МБ, shown with at most two decimals.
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

    /// <summary>
    /// The first matching test wins, so RAW is checked before video and ordinary images.
    /// </summary>
    private static string KindText(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "ФАЙЛ";
        if (SupportedMedia.IsRawImage(path))
            return "RAW";
        if (SupportedMedia.IsVideo(path))
            return "ВИДЕО";
        if (SupportedMedia.IsImage(path))
            return "ФОТО";
        return "ФАЙЛ";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
