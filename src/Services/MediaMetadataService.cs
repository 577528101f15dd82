/*
 * Fills in a media file's capture date before it is catalogued; for images it also fills the
 * camera model, and for RAW files the pixel size. The date is read from the file's own metadata
 * and then passed through CaptureDateResolver. EnsureArchiveMetadataAsync picks an image, RAW or
 * video reader by file type and writes into the MediaFile in place. ApplyResolvedDate is the only
 * place where CaptureTime and CaptureTimeSource are set.
 */
using System.Security.Cryptography;
using MediaDuplicateFinder.Models;

namespace MediaDuplicateFinder.Services;

public sealed class MediaMetadataService
{
    private readonly RawImagePreviewService _rawPreviewService = new();
    private readonly VideoFingerprintService _videoService = new();

    public async Task EnsureArchiveMetadataAsync(MediaFile file, CancellationToken cancellationToken)
    {
        // A file that already has a capture time is not read again, but its date and source still
        // go through the resolver.
        if (file.CaptureTime is not null)
        {
            ApplyResolvedDate(file, file.CaptureTime, file.CaptureTimeSource);
            return;
        }

        var category = SupportedMedia.GetExactDuplicateCategory(file.FullPath);
        // Matches the image and RAW categories that GetExactDuplicateCategory returns.
        if (category is "Изображения" or "RAW")
        {
            try
            {
                DateTime? date;
                string? camera;
                if (SupportedMedia.IsRawImage(file.FullPath))
                {
                    var preview = _rawPreviewService.LoadPreview(file.FullPath, 320, cancellationToken);
                    date = preview.CaptureTime;
                    camera = preview.CameraModel;
                    // ??= keeps dimensions already known and fills only missing ones from the
                    // preview.
                    file.Width ??= preview.SourceWidth;
                    file.Height ??= preview.SourceHeight;
                }
                else
                {
                    (date, camera) = ImageMetadataHelper.ReadFromFile(file.FullPath);
                }
                file.CameraModel ??= camera;
                ApplyResolvedDate(file, date, date is null ? null : "EXIF");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller stops; any other read error falls through
                // to the resolver with no metadata date.
                throw;
            }
            catch
            {
                ApplyResolvedDate(file, null, null);
            }
        }
        else if (SupportedMedia.IsVideo(file.FullPath) && _videoService.IsAvailable)
        {
            try
            {
                var date = await _videoService.ProbeCaptureTimeAsync(file.FullPath, cancellationToken);
                ApplyResolvedDate(file, date, date is null ? null : "Метаданные видео");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                ApplyResolvedDate(file, null, null);
            }
        }
        else
        {
            ApplyResolvedDate(file, null, null);
        }
    }

    /// <summary>
    /// Overwrites both fields with the resolver's choice, made from the metadata date and source,
    /// the path and the write time.
    /// </summary>
    private static void ApplyResolvedDate(MediaFile file, DateTime? metadataDate, string? metadataSource)
    {
        var resolution = CaptureDateResolver.Resolve(file.FullPath, metadataDate, metadataSource, file.LastWriteTime);
        file.CaptureTime = resolution.Date;
        file.CaptureTimeSource = resolution.Source;
    }
}
