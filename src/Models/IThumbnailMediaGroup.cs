using System.Windows.Media;

namespace MediaDuplicateFinder.Models;

/// <summary>
/// Общее для групп, у которых миниатюра первого файла загружается в фоне.
/// </summary>
public interface IThumbnailMediaGroup
{
    ImageSource? Thumbnail { get; set; }

    bool ThumbnailLoadAttempted { get; set; }

    bool IsThumbnailLoading { get; set; }

    string ThumbnailKindText { get; }
}
