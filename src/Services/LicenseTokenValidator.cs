/*
 * Checks signed license tokens made of three dot-separated base64url parts: a fixed header, a JSON
 * payload and an ECDSA SHA-256 signature over the first two parts. Validate checks the header,
 * then verifies the signature against a public key embedded in the assembly, then requires a
 * version 1 PRO or FAMILY payload. Device-bound tokens must carry this machine's device identifier
 * and ordered timestamps, and the lifecycle stage is computed from those timestamps; permanent
 * tokens skip both checks. Every failure, including exceptions, comes back as an invalid result
 * instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MediaDuplicateFinder.Models;

namespace MediaDuplicateFinder.Services;

public sealed class LicenseTokenValidator
{
    /// <summary>
    /// Compared exactly after decoding, so a header with reordered keys or extra spaces is
    /// rejected.
    /// </summary>
    private const string HeaderJson = "{\"alg\":\"ES256\",\"typ\":\"MDF-LIC\",\"v\":1}";
    private readonly DeviceIdService _deviceIdService;

    public LicenseTokenValidator(DeviceIdService deviceIdService)
    {
        _deviceIdService = deviceIdService;
    }

    public LicenseTokenValidationResult Validate(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return LicenseTokenValidationResult.Invalid("Токен отсутствует.");
        }

        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                return LicenseTokenValidationResult.Invalid("Неверный формат токена.");
            }

            var header = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
            if (!string.Equals(header, HeaderJson, StringComparison.Ordinal))
            {
                return LicenseTokenValidationResult.Invalid("Неподдерживаемый формат токена.");
            }

            using var publicKey = LoadPublicKey();
            // The signature covers the encoded header and payload text, not the decoded JSON. The
            // payload is read only after this check passes.
            var signingInput = parts[0] + "." + parts[1];
            var signature = Base64UrlDecode(parts[2]);
            if (!publicKey.VerifyData(
                    Encoding.ASCII.GetBytes(signingInput),
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return LicenseTokenValidationResult.Invalid("Цифровая подпись лицензии недействительна.");
            }

            var payload = JsonSerializer.Deserialize<LicenseClientTokenPayload>(
                Base64UrlDecode(parts[1]),
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            // The plan must be PRO or FAMILY in any letter case. Other plans are rejected even
            // when correctly signed.
            var proPayload = payload is not null &&
                             (string.Equals(payload.Plan, "PRO", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(payload.Plan, "FAMILY", StringComparison.OrdinalIgnoreCase));
            if (payload is null || payload.Version != 1 || !proPayload)
            {
                return LicenseTokenValidationResult.Invalid("Токен не предоставляет Pro.");
            }

            if (string.Equals(payload.Kind, "NORMAL_DEVICE_BOUND", StringComparison.Ordinal))
            {
                var currentDeviceId = _deviceIdService.GetDeviceId();
                // Compared case-insensitively with the identifier this machine reports now, so a
                // token copied from another device fails here.
                if (!string.Equals(payload.DeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase))
                {
                    return LicenseTokenValidationResult.Invalid("Лицензия выпущена для другого устройства.");
                }

                var issuedAt = FromUnix(payload.IssuedAtUnix);
                var refreshAfter = FromUnix(payload.RefreshAfterUnix);
                var grace = FromUnix(payload.GraceUntilUnix);
                // All three times must be positive and ordered so that issued is at or before
                // refreshAfter, and refreshAfter is at or before grace.
                if (issuedAt is null || refreshAfter is null || grace is null || refreshAfter < issuedAt || grace < refreshAfter)
                {
                    return LicenseTokenValidationResult.Invalid("В лицензии указаны некорректные сроки проверки.");
                }

                var nowUtc = DateTime.UtcNow;
                // Example with refreshAfter on day 30 and grace on day 37: before day 30 the token
                // is Fresh. From day 30 through the grace instant it is RefreshRequired, still
                // usable but wanting a refresh. After that it is Expired and unusable.
                var lifecycle = nowUtc < refreshAfter.Value
                    ? LicenseLifecycleStatus.Fresh
                    : nowUtc <= grace.Value
                        ? LicenseLifecycleStatus.RefreshRequired
                        : LicenseLifecycleStatus.Expired;
                var usable = lifecycle != LicenseLifecycleStatus.Expired;
                var needsRefresh = lifecycle != LicenseLifecycleStatus.Fresh;

                return new LicenseTokenValidationResult(
                    true,
                    payload,
                    issuedAt,
                    refreshAfter,
                    grace,
                    lifecycle,
                    usable,
                    needsRefresh,
                    null);
            }

            // Permanent tokens are not device-checked and carry no refresh or grace times.
            // issuedAt is null when the payload has none.
            if (string.Equals(payload.Kind, "SUNSET_PERMANENT", StringComparison.Ordinal))
            {
                var issuedAt = FromUnix(payload.IssuedAtUnix);
                return new LicenseTokenValidationResult(
                    true,
                    payload,
                    issuedAt,
                    null,
                    null,
                    LicenseLifecycleStatus.Permanent,
                    true,
                    false,
                    null);
            }

            return LicenseTokenValidationResult.Invalid("Неизвестный тип лицензии.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Не удалось проверить подписанный токен лицензии.", ex);
            return LicenseTokenValidationResult.Invalid("Не удалось проверить лицензионный токен.");
        }
    }

    /// <summary>
    /// Loads the PEM from an embedded resource on every call, and the caller disposes the key.
    /// Throws if the resource is missing.
    /// </summary>
    private static ECDsa LoadPublicKey()
    {
        using var stream = typeof(LicenseTokenValidator).Assembly.GetManifestResourceStream("MediaDuplicateFinder.LicensePublicKey.pem")
            ?? throw new InvalidOperationException("Embedded production public license key not found.");
        using var reader = new StreamReader(stream, Encoding.ASCII);
        var pem = reader.ReadToEnd();
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }

    /// <summary>
    /// Zero or negative means absent. Values outside the DateTimeOffset range throw and are also
    /// mapped to null.
    /// </summary>
    private static DateTime? FromUnix(long value)
    {
        if (value <= 0)
        {
            return null;
        }

        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(value).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Restores the standard alphabet and padding: a 22-character part gets two '=' characters, a
    /// 24-character part gets none. A length with remainder 1 gets three, so FromBase64String
    /// throws, and Validate catches it.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        base64 += new string('=', (4 - base64.Length % 4) % 4);
        return Convert.FromBase64String(base64);
    }
}
