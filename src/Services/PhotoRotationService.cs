/*
 * Rotates a JPEG, PNG, BMP or TIFF image on disk by re-encoding its pixels in the same format.
 * Rotate decodes the first frame into memory, rotates it, and copies its metadata with the
 * orientation tag reset. It writes the result to a side file and then moves that over the
 * original, so the original is replaced only after encoding has succeeded.
 */
using System.Windows.Media;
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
        // Checks the extension only; this set and CreateEncoder must list the same extensions.
        return SupportedExtensions.Contains(Path.GetExtension(path));
    }

    public void Rotate(string path, int degrees)
    {
        // Chosen first so that an unsupported extension throws before the file is opened.
        var encoder = CreateEncoder(Path.GetExtension(path));

        BitmapFrame frame;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // OnLoad читает файл целиком, чтобы он не оставался заблокированным.
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame = decoder.Frames[0];
        }

        // WPF's TransformedBitmap accepts only right-angle rotations.
        var rotated = new TransformedBitmap(frame, new RotateTransform(degrees));
        // Cloned because decoded metadata is frozen, and SetQuery on it would throw.
        var metadata = (frame.Metadata as BitmapMetadata)?.Clone();
        if (metadata is not null)
            TryResetOrientation(metadata);
        encoder.Frames.Add(BitmapFrame.Create(rotated, null, metadata, frame.ColorContexts));

        var temporaryPath = path + ".rotating";
        try
        {
            using (var output = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(output);
            }

            // The original is replaced in a single move, with overwrite.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch
        {
            // Removes the partial side file; File.Delete does nothing if it was never created.
            File.Delete(temporaryPath);
            throw;
        }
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

    /// <summary>
    /// Sets the EXIF Orientation tag (274) to 1, normal, so viewers do not rotate the already
    /// rotated pixels again. The first query fits JPEG layouts and the second TIFF-style ones, and
    /// the first query that succeeds ends the loop.
    /// </summary>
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
