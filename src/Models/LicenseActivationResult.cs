/*
 * Result of an activation attempt: success flag, message and the license state that follows.
 */
namespace MediaDuplicateFinder.Models;

public sealed class LicenseActivationResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public LicenseState State { get; init; } = new();
}
