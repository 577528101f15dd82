/*
 * Carries the result of a license server call: success and message, any issued token and license
 * details, whether the server was reached, and whether a refusal is final.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace MediaDuplicateFinder.Services;

public sealed record LicenseApiActivationResponse(
    bool Success,
    string Message,
    string? Token = null,
    string? LicenseId = null,
    string? Plan = null,
    bool ServerReachable = true,
    bool AuthoritativeFailure = false,
    string? ErrorCode = null,
    string? StatusReason = null);
