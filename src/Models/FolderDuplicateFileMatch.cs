/*
 * Pairs one candidate file with the files kept in its place and carries its selection and
 * thumbnail state for binding. Each settable property returns early when the value is unchanged,
 * so PropertyChanged fires only on real changes. Display properties pass straight through to
 * SourceFile, while KeepFullPath condenses KeepFiles into one line.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MediaDuplicateFinder.Services;

namespace MediaDuplicateFinder.Models;

public sealed class FolderDuplicateFileMatch : INotifyPropertyChanged
{
    private ImageSource? _thumbnail;
    private bool _thumbnailLoadAttempted;
    private bool _isThumbnailLoading;

    public required MediaFile SourceFile { get; init; }

    public required IReadOnlyList<MediaFile> KeepFiles { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Field initializer makes every new match start selected.
    /// </summary>
    private bool _isSelected = true;

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Compares object identity, so a new ImageSource instance notifies even if it shows
            // the same picture.
            if (ReferenceEquals(_thumbnail, value))
                return;

            _thumbnail = value;
            OnPropertyChanged();
        }
    }

    public bool ThumbnailLoadAttempted
    {
        get => _thumbnailLoadAttempted;
        set
        {
            if (_thumbnailLoadAttempted == value)
                return;

            _thumbnailLoadAttempted = value;
            OnPropertyChanged();
        }
    }

    public bool IsThumbnailLoading
    {
        get => _isThumbnailLoading;
        set
        {
            if (_isThumbnailLoading == value)
                return;

            _isThumbnailLoading = value;
            OnPropertyChanged();
        }
    }

    public bool IsVideo => SupportedMedia.IsVideo(SourceFile.FullPath);

    /// <summary>
    /// Like the group label but falls back to a dash; RAW is tested first because the first match
    /// wins.
    /// </summary>
    public string ThumbnailKindText
    {
        get
        {
            if (SupportedMedia.IsRawImage(SourceFile.FullPath))
                return "RAW";
            if (SupportedMedia.IsVideo(SourceFile.FullPath))
                return "ВИДЕО";
            if (SupportedMedia.IsImage(SourceFile.FullPath))
                return "ФОТО";
            return "—";
        }
    }

    public string Name => SourceFile.Name;

    public string MediaType => SourceFile.MediaType;

    public string SizeText => SourceFile.SizeText;

    public string LastWriteText => SourceFile.LastWriteText;

    public string SourceFullPath => SourceFile.FullPath;

    /// <summary>
    /// Shows the first kept path plus how many more: three kept files give "path (+ ещё 2)"; an
    /// empty list yields an empty string.
    /// </summary>
    public string KeepFullPath
    {
        get
        {
            if (KeepFiles.Count == 0)
                return string.Empty;

            if (KeepFiles.Count == 1)
                return KeepFiles[0].FullPath;

            return $"{KeepFiles[0].FullPath} (+ ещё {KeepFiles.Count - 1:N0})";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
