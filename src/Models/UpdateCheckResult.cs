/*
 * Data shapes for updates: the result of a check with versions, download link, checksum, notes and
 * a message; the manifest holding the same fields as nullable strings; and a channel config naming
 * the manifest URL.
 */
namespace MediaDuplicateFinder.Models;

public sealed class UpdateCheckResult
{
    public bool IsConfigured { get; init; }

    public bool IsUpdateAvailable { get; init; }

    public required Version CurrentVersion { get; init; }

    public Version? LatestVersion { get; init; }

    public string DownloadUrl { get; init; } = string.Empty;

    public string? Sha256 { get; init; }

    public string ReleaseNotes { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

public sealed class UpdateManifest
{
    public string? Version { get; init; }

    public string? DownloadUrl { get; init; }

    public string? Sha256 { get; init; }

    public string? ReleaseNotes { get; init; }
}

public sealed class UpdateChannelConfig
{
    public string? ManifestUrl { get; init; }
}
