/*
 * Reads capture time and camera model from image metadata through WPF imaging. ReadFromFile
 * decodes the first frame's metadata and passes it to GetCaptureTime and GetCameraModel. Both of
 * those swallow metadata errors and return null instead of throwing.
 */
using System.Globalization;
using System.Windows.Media.Imaging;

namespace MediaDuplicateFinder.Services;

public static class ImageMetadataHelper
{
    // EXIF DateTimeOriginal в JPEG и в TIFF-подобных контейнерах.
    private static readonly string[] DateTimeOriginalQueries =
    [
        "/app1/ifd/exif/{ushort=36867}",
        "/ifd/exif/{ushort=36867}"
    ];

    public static DateTime? GetCaptureTime(BitmapMetadata? metadata)
    {
        if (metadata is null) return null;

        foreach (var query in DateTimeOriginalQueries)
        {
            try
            {
                // The value is trimmed of whitespace and trailing NUL padding, then parsed in the
                // fixed colon-separated format, so padded strings still match.
                if (metadata.GetQuery(query) is string text &&
                    DateTime.TryParseExact(text.Trim().TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var original))
                {
                    return original;
                }
            }
            catch
            {
                // Запрос не поддерживается этим форматом.
            }
        }

        try
        {
            // The fallback parses DateTaken with the current culture, so the result depends on the
            // user's locale; a null or unparseable value gives null.
            return DateTime.TryParse(metadata.DateTaken, CultureInfo.CurrentCulture, DateTimeStyles.None, out var taken) ? taken : null;
        }
        catch
        {
            return null;
        }
    }

    public static string? GetCameraModel(BitmapMetadata? metadata)
    {
        try
        {
            var model = metadata?.CameraModel?.Trim();
            return string.IsNullOrEmpty(model) ? null : model;
        }
        catch
        {
            return null;
        }
    }

    public static (DateTime? CaptureTime, string? CameraModel) ReadFromFile(string path)
    {
        // The sharing flags let other programs keep the file open or delete it while it is being
        // read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // DelayCreation with no caching avoids decoding pixels; the metadata is read before the
        // using statement disposes the stream.
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None);
        // A file with no frames yields null for both values.
        if (decoder.Frames.Count == 0) return (null, null);

        var metadata = decoder.Frames[0].Metadata as BitmapMetadata;
        return (GetCaptureTime(metadata), GetCameraModel(metadata));
    }
}
