/*
 * Result of a license refresh, telling apart whether one was attempted, whether the server
 * answered and whether a failure is authoritative.
 */
namespace MediaDuplicateFinder.Models;

public sealed class LicenseRefreshResult
{
    public bool Attempted { get; init; }

    public bool Success { get; init; }

    public bool ServerReachable { get; init; }

    public bool AuthoritativeFailure { get; init; }

    public string Message { get; init; } = string.Empty;

    public LicenseState State { get; init; } = new();
}
