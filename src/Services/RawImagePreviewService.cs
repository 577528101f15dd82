/*
 * Builds a preview bitmap for a RAW photo, preferring the largest JPEG embedded in the file and
 * falling back to a Windows imaging (WIC) codec. LoadPreview calls FindBestEmbeddedJpeg, which
 * scans the file for JPEG start and end markers and trial-decodes each plausibly sized span
 * through TryReadEmbeddedJpeg. DecodeJpeg then decodes the winner at the requested width. If no
 * candidate is found or that path throws, LoadViaWic decodes the RAW directly. Both paths return
 * frozen bitmaps with the full source size, a decoder label, capture time and camera model.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;

namespace MediaDuplicateFinder.Services;

/// <summary>
/// SourceWidth and SourceHeight are the full pixel size of the decoded image, not the size of the
/// possibly scaled Bitmap.
/// </summary>
public sealed record RawImagePreviewResult(
    BitmapSource Bitmap,
    int SourceWidth,
    int SourceHeight,
    string Decoder,
    DateTime? CaptureTime = null,
    string? CameraModel = null);

public sealed class RawImagePreviewService
{
    private sealed record EmbeddedJpeg(byte[] Bytes, int Width, int Height, DateTime? CaptureTime, string? CameraModel)
    {
        public long PixelCount => (long)Width * Height;
    }

    /// <summary>
    /// One mebibyte, used both as the FileStream buffer size and as the chunk size of each scan
    /// read.
    /// </summary>
    private const int ScanBufferSize = 1024 * 1024;
    /// <summary>
    /// Marker spans shorter than 8 KiB or longer than 64 MiB are never decoded; the upper limit
    /// also bounds how long an unmatched start is kept.
    /// </summary>
    private const long MinJpegCandidateBytes = 8L * 1024;
    private const long MaxJpegCandidateBytes = 64L * 1024 * 1024;

    public RawImagePreviewResult LoadPreview(
        string path,
        int decodePixelWidth = 1600,
        CancellationToken cancellationToken = default)
    {
        if (!SupportedMedia.IsRawImage(path))
            throw new ArgumentException("Файл не относится к поддерживаемым RAW-форматам.", nameof(path));

        // Kept so that, when the WIC fallback also fails, the final message reports both causes.
        Exception? embeddedError = null;

        try
        {
            var embedded = FindBestEmbeddedJpeg(path, cancellationToken);
            if (embedded != null)
                return new RawImagePreviewResult(
                    DecodeJpeg(embedded.Bytes, decodePixelWidth),
                    embedded.Width,
                    embedded.Height,
                    "embedded-jpeg",
                    embedded.CaptureTime,
                    embedded.CameraModel);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of counting as an embedded-preview failure that
            // would trigger the WIC fallback.
            throw;
        }
        catch (Exception ex)
        {
            embeddedError = ex;
        }

        try
        {
            return LoadViaWic(path, decodePixelWidth);
        }
        catch (Exception ex)
        {
            var combined = embeddedError == null
                ? ex.Message
                : $"Встроенное превью: {embeddedError.Message}; WIC: {ex.Message}";

            throw new InvalidDataException(
                "Не удалось получить изображение из RAW-файла. Возможно, файл не содержит JPEG-превью и в Windows не установлен совместимый RAW-кодек. " + combined,
                ex);
        }
    }

    private static EmbeddedJpeg? FindBestEmbeddedJpeg(string path, CancellationToken cancellationToken)
    {
        // Two handles on the same file: this one only moves forward, while the random-access one
        // is seeked for each candidate, so reading a candidate never disturbs the scan position.
        using var scanner = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            ScanBufferSize,
            FileOptions.SequentialScan);

        using var decoder = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            ScanBufferSize,
            FileOptions.RandomAccess);

        var buffer = new byte[ScanBufferSize];
        long globalOffset = 0;
        // The stack pairs each end marker with the most recent unmatched start, so a thumbnail
        // nested inside a larger preview closes first and the outer JPEG still pairs with its own
        // start.
        var starts = new Stack<long>();
        // Carried across buffer reads so a marker whose 0xFF byte ends one chunk and whose second
        // byte starts the next is still detected.
        var previousByte = -1;
        EmbeddedJpeg? best = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var read = scanner.Read(buffer, 0, buffer.Length);
            if (read <= 0) break;

            for (var i = 0; i < read; i++)
            {
                var value = buffer[i];
                var absolute = globalOffset + i;

                if (previousByte == 0xFF && value == 0xD8)
                {
                    starts.Push(absolute - 1);
                }
                else if (previousByte == 0xFF && value == 0xD9 && starts.Count > 0)
                {
                    var start = starts.Pop();
                    // The start offset points at the 0xFF byte, so the length includes both
                    // markers; e.g. a start at 100 and the D9 byte at 20099 give 20099 - 100 + 1 =
                    // 20000 bytes.
                    var length = absolute - start + 1;

                    if (length >= MinJpegCandidateBytes && length <= MaxJpegCandidateBytes)
                    {
                        var candidate = TryReadEmbeddedJpeg(decoder, start, length, cancellationToken);
                        // Higher pixel count wins; on equal dimensions the larger byte array is
                        // preferred.
                        if (candidate != null &&
                            (best == null ||
                             candidate.PixelCount > best.PixelCount ||
                             (candidate.PixelCount == best.PixelCount && candidate.Bytes.Length > best.Bytes.Length)))
                        {
                            best = candidate;
                        }
                    }
                }

                // Very defensive cleanup for damaged streams with JPEG starts but no matching end marker.
                while (starts.Count > 0 && absolute - starts.Peek() > MaxJpegCandidateBytes)
                    starts.Pop();

                previousByte = value;
            }

            globalOffset += read;
        }

        return best;
    }

    private static EmbeddedJpeg? TryReadEmbeddedJpeg(FileStream reader, long offset, long length, CancellationToken cancellationToken)
    {
        if (length <= 0 || length > int.MaxValue)
            return null;

        cancellationToken.ThrowIfCancellationRequested();

        var bytes = new byte[(int)length];
        reader.Seek(offset, SeekOrigin.Begin);

        var total = 0;
        while (total < bytes.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var read = reader.Read(bytes, total, bytes.Length - total);
            // Reaching the end of the file before the span is filled drops the candidate.
            if (read <= 0) return null;
            total += read;
        }

        try
        {
            using var ms = new MemoryStream(bytes, writable: false);
            // CacheOption None is enough here because only the frame size and metadata are read,
            // while the stream is still open.
            var decoder = BitmapDecoder.Create(
                ms,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);

            if (decoder.Frames.Count == 0) return null;

            var frame = decoder.Frames[0];
            var width = frame.PixelWidth;
            var height = frame.PixelHeight;

            // Ignore thumbnails and decorative JPEG fragments while still allowing ordinary preview JPEGs.
            if (width < 160 || height < 120) return null;
            var metadata = frame.Metadata as BitmapMetadata;
            return new EmbeddedJpeg(
                bytes,
                width,
                height,
                ImageMetadataHelper.GetCaptureTime(metadata),
                ImageMetadataHelper.GetCameraModel(metadata));
        }
        catch
        {
            // Any decode failure just means the span is not a usable JPEG, and the scan goes on
            // with other candidates.
            return null;
        }
    }

    private static BitmapSource DecodeJpeg(byte[] bytes, int decodePixelWidth)
    {
        using var stream = new MemoryStream(bytes, writable: false);

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the MemoryStream can be disposed when the
        // method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

        // Only the width is set, so the decoder keeps the aspect ratio; zero or a negative value
        // decodes at full size.
        if (decodePixelWidth > 0)
            image.DecodePixelWidth = decodePixelWidth;

        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        image.Freeze();
        return image;
    }

    private static RawImagePreviewResult LoadViaWic(string path, int decodePixelWidth)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        // OnLoad caches the frame while the file stream is still open, because the stream is
        // disposed on return.
        var decoder = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad);

        if (decoder.Frames.Count == 0)
            throw new InvalidDataException("RAW-кодек Windows не вернул декодируемый кадр.");

        BitmapSource source = decoder.Frames[0];
        var sourceWidth = source.PixelWidth;
        var sourceHeight = source.PixelHeight;

        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new InvalidDataException("Не удалось определить размер RAW-изображения.");

        // Only downscales; e.g. a 6000-pixel-wide frame with decodePixelWidth 1600 gets scale 1600
        // / 6000 ≈ 0.267 on both axes, so a 4000-pixel height becomes about 1067.
        if (decodePixelWidth > 0 && sourceWidth > decodePixelWidth)
        {
            var scale = decodePixelWidth / (double)sourceWidth;
            var scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
            scaled.Freeze();
            source = scaled;
        }
        else if (source.CanFreeze)
        {
            source.Freeze();
        }

        var metadata = decoder.Frames[0].Metadata as BitmapMetadata;
        return new RawImagePreviewResult(
            source,
            sourceWidth,
            sourceHeight,
            "wic",
            ImageMetadataHelper.GetCaptureTime(metadata),
            ImageMetadataHelper.GetCameraModel(metadata));
    }
}
