/*
 * Groups visually similar photos and exposes a similarity percentage derived from MaxDistance, the
 * bytes freed by keeping one file, and thumbnail state for binding. The Files init accessor moves
 * the collection-changed handler onto the supplied collection, so adding or removing photos
 * notifies Count, Title and the savings figures. Thumbnail flags are set through
 * IThumbnailMediaGroup and notify only on change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MediaDuplicateFinder.Services;

namespace MediaDuplicateFinder.Models;

public sealed class PhotoSimilarityGroup : INotifyPropertyChanged, IThumbnailMediaGroup
{
    private ImageSource? _thumbnail;
    private bool _thumbnailLoadAttempted;
    private bool _isThumbnailLoading;
    private ObservableCollection<MediaFile> _files = new();

    public required string GroupId { get; init; }

    public int MaxDistance { get; init; }

    public required ObservableCollection<MediaFile> Files
    {
        get => _files;
        init
        {
            // Detaches from the default collection before replacing it so only the live collection
            // drives notifications.
            _files.CollectionChanged -= Files_CollectionChanged;
            _files = value;
            _files.CollectionChanged += Files_CollectionChanged;
        }
    }

    public int Count => Files.Count;

    public string Title => $"{Files.FirstOrDefault()?.Name ?? "Похожие фото"} — {Count} шт.";

    /// <summary>
    /// Treats MaxDistance as differing bits out of 64: distance 6 → 100 − 9.375 = 90.6 → "≥ 91%";
    /// Math.Max stops the value going below 0 past 64.
    /// </summary>
    public string SimilarityText =>
        $"≥ {Math.Max(0, 100.0 - MaxDistance / 64.0 * 100):0}%";

    /// <summary>
    /// Sums every file except the first in collection order, since sizes differ: 5, 4 and 3 МБ give
    /// 7 МБ.
    /// </summary>
    public long PotentialBytes => Files.Skip(1).Sum(f => f.Size);

    public string PotentialText => FormatBytes(PotentialBytes);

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
    /// Only RAW or photo is possible here; an empty group passes an empty string and gets "ФОТО".
    /// </summary>
    public string ThumbnailKindText =>
        SupportedMedia.IsRawImage(Files.FirstOrDefault()?.FullPath ?? string.Empty) ? "RAW" : "ФОТО";

    /// <summary>
    /// SimilarityText is left out because it depends only on the init-only MaxDistance, which the
    /// collection cannot change.
    /// </summary>
    private void Files_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PotentialBytes));
        OnPropertyChanged(nameof(PotentialText));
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

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
