/*
 * Describes the JSON shape of a license token payload and the record that reports the result of
 * validating one. The result record holds the payload next to nullable DateTime values and status
 * flags, and Invalid builds a failed result that carries only an error message.
 */
using System.Text.Json.Serialization;
using MediaDuplicateFinder.Models;

namespace MediaDuplicateFinder.Services;

/// <summary>
/// The properties are init-only, so they are set once, when System.Text.Json builds the object.
/// Most string fields start empty, so a missing key leaves empty text.
/// </summary>
public sealed class LicenseClientTokenPayload
{
    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; init; } = string.Empty;

    [JsonPropertyName("plan")]
    public string Plan { get; init; } = string.Empty;

    [JsonPropertyName("maxDevices")]
    public int MaxDevices { get; init; }

    [JsonPropertyName("activeDevices")]
    public int ActiveDevices { get; init; }

    [JsonPropertyName("deviceId")]
    public string DeviceId { get; init; }

    [JsonPropertyName("issuedAtUnix")]
    public long IssuedAtUnix { get; init; }

    [JsonPropertyName("refreshAfterUnix")]
    public long RefreshAfterUnix { get; init; }

    [JsonPropertyName("graceUntilUnix")]
    public long GraceUntilUnix { get; init; }
}

public sealed record LicenseTokenValidationResult(
    bool Success,
    LicenseClientTokenPayload? Payload,
    DateTime? IssuedAtUtc,
    DateTime? RefreshAfterUtc,
    DateTime? GraceUntilUtc,
    LicenseLifecycleStatus LifecycleStatus,
    bool IsUsable,
    bool NeedsRefresh,
    string Error)
{
    /// <summary>
    /// The failed result has no payload, no times, a lifecycle status of None, and false for both
    /// usability flags.
    /// </summary>
    public static LicenseTokenValidationResult Invalid(string error)
        => new(
            Success: false,
            Payload: null,
            IssuedAtUtc: null,
            RefreshAfterUtc: null,
            GraceUntilUtc: null,
            LifecycleStatus: LicenseLifecycleStatus.None,
            IsUsable: false,
            NeedsRefresh: false,
            Error: error);
}
