/*
 * A 64-bit image hash with pixel size and optional capture time and camera; HashHex pads it to 16
 * uppercase hex digits.
 */
namespace MediaDuplicateFinder.Models;

public sealed record ImageFingerprintResult(
    ulong Hash,
    int Width,
    int Height,
    DateTime? CaptureTime = null,
    string? CameraModel = null)
{
    public string HashHex => Hash.ToString("X16");
}
