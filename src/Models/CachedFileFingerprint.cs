/*
 * Two records that describe a file by path, size and last-write UTC ticks: one carries cached
 * hashes and media measurements, all optional, and the other ties the file to the source root it
 * was scanned from.
 */
namespace MediaDuplicateFinder.Models;

public sealed class CachedFileFingerprint
{
    public required string Path { get; init; }

    public long Size { get; init; }

    public long LastWriteUtcTicks { get; init; }

    public string? QuickHash { get; init; }

    public string? FullHash { get; init; }

    public string? PerceptualHash { get; init; }

    public int? Width { get; init; }

    public int? Height { get; init; }

    public string? VideoFingerprint { get; init; }

    public double? DurationSeconds { get; init; }

    public long? BitRate { get; init; }
}

public sealed class ScanInventoryEntry
{
    public required string Path { get; init; }

    public required string SourceRoot { get; init; }

    public long Size { get; init; }

    public long LastWriteUtcTicks { get; init; }
}
