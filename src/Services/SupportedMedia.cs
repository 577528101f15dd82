/*
 * Classifies paths by extension, ignoring case, into ordinary images, RAW images and video.
 * IsArchiveMedia accepts any of the three, and GetExactDuplicateCategory maps a path to one
 * category name.
 */
namespace MediaDuplicateFinder.Services;

public static class SupportedMedia
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".wdp", ".jxr"
    };

    private static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng", ".orf",
        ".rw2", ".raf", ".pef", ".srw", ".x3f", ".3fr", ".iiq", ".rwl", ".mrw", ".erf", ".kdc", ".dcr"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".avi", ".mkv", ".wmv", ".3gp", ".3g2", ".mts", ".m2ts",
        ".mpg", ".mpeg", ".webm", ".flv", ".vob"
    };

    /// <summary>
    /// Path.GetExtension keeps the dot and returns an empty string for names without one, which no
    /// set contains, so such files count as none of the kinds.
    /// </summary>
    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));

    public static bool IsRawImage(string path) => RawExtensions.Contains(Path.GetExtension(path));

    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path));

    public static bool IsArchiveMedia(string path) => IsImage(path) || IsRawImage(path) || IsVideo(path);

    /// <summary>
    /// Категория для точных дубликатов и фильтра архива: сравниваются только файлы одной категории.
    /// </summary>
    public static string GetExactDuplicateCategory(string path)
    {
        // For example, IMG.NEF maps to RAW, clip.MTS to video and notes.txt to the fallback name;
        // the three sets share no extension.
        if (IsRawImage(path)) return "RAW";
        if (IsImage(path)) return "Изображения";
        if (IsVideo(path)) return "Видео";
        // IndexFolderAsync filters with IsArchiveMedia first, so files it indexes never get this
        // fallback.
        return "Другие файлы";
    }
}
