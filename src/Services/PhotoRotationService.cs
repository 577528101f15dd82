using System.Windows.Media.Imaging;

namespace MediaDuplicateFinder.Services;

public sealed class PhotoRotationService
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff"
    };

    public static bool CanRotate(string path)
    {
        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    private static BitmapEncoder CreateEncoder(string extension)
    {
        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = 98 },
            ".png" => new PngBitmapEncoder(),
            ".bmp" => new BmpBitmapEncoder(),
            ".tif" or ".tiff" => new TiffBitmapEncoder(),
            _ => throw new NotSupportedException("Формат изображения пока нельзя повернуть с сохранением.")
        };
    }

    private static void TryResetOrientation(BitmapMetadata metadata)
    {
        string[] queries =
        [
            "/app1/ifd/{ushort=274}",
            "/ifd/{ushort=274}"
        ];

        foreach (var query in queries)
        {
            try
            {
                metadata.SetQuery(query, (ushort)1);
                return;
            }
            catch
            {
                // Metadata support differs by format; the rotated pixels are still safe to save.
            }
        }
    }
}
