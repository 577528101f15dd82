/*
 * Checks a remote update manifest and downloads the installer it points to, verifying the
 * installer's size and SHA-256 hash. CheckAsync reads a manifest URL from a local JSON config,
 * fetches the manifest with a byte cap, compares its version with the running assembly's version
 * and returns an UpdateCheckResult. DownloadAsync takes an available result, streams the installer
 * to a temporary file while hashing it, and moves it into place only when the hash matches. Both
 * methods share one static HttpClient and pass every URL, including the final one after redirects,
 * through ValidateRemoteUrl.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MediaDuplicateFinder.Models;

namespace MediaDuplicateFinder.Services;

public sealed class UpdateService
{
    /// <summary>
    /// 256 MiB (268,435,456 bytes), checked against both the declared Content-Length and the bytes
    /// actually received.
    /// </summary>
    private const long MaxInstallerBytes = 256L * 1024 * 1024;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public string ConfigPath => Path.Combine(AppContext.BaseDirectory, "Config", "update-channel.json");
    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any manifest version at or above
    /// 0.0.0 compares as newer.
    /// </summary>
    public Version CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // An empty URL, whether from a missing, unreadable or blank config, yields a
        // not-configured result without any network request.
        var manifestUrl = LoadManifestUrl();
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return new UpdateCheckResult
            {
                IsConfigured = false,
                CurrentVersion = CurrentVersion,
                Message = "Канал обновлений пока не настроен."
            };
        }

        try
        {
            var safeManifestUrl = ValidateRemoteUrl(manifestUrl, "URL манифеста");
            using var response = await Http.GetAsync(
                safeManifestUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            // Rechecks the URI the response actually came from, so a redirect to a non-HTTPS URL
            // throws here and ends in the generic Failed result.
            ValidateRemoteUrl(response.RequestMessage?.RequestUri?.AbsoluteUri ?? safeManifestUrl, "URL манифеста после перенаправления");
            // The manifest body is limited to 64 KiB (65,536 bytes).
            var json = await ReadLimitedUtf8Async(response.Content, 64 * 1024, cancellationToken);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions)
                ?? throw new InvalidDataException("Сервер обновлений вернул пустой манифест.");
            if (!Version.TryParse(manifest.Version, out var latestVersion))
            {
                throw new InvalidDataException($"Некорректная версия в манифесте: {manifest.Version}");
            }
            var available = latestVersion > CurrentVersion;
            // The download URL and hash are validated only when an update is available; otherwise
            // they stay empty or unchecked.
            var downloadUrl = available ? ValidateRemoteUrl(manifest.DownloadUrl ?? string.Empty, "URL загрузки обновления") : string.Empty;
            var sha256 = (manifest.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
            // A SHA-256 digest is 32 bytes, written as exactly 64 hex characters.
            if (available && (sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)))
            {
                throw new InvalidDataException("Манифест обновления не содержит корректный SHA-256 установщика.");
            }
            return new UpdateCheckResult
            {
                IsConfigured = true,
                IsUpdateAvailable = available,
                CurrentVersion = CurrentVersion,
                LatestVersion = latestVersion,
                DownloadUrl = downloadUrl,
                Sha256 = sha256,
                ReleaseNotes = manifest.ReleaseNotes ?? string.Empty,
                Message = available
                    ? $"Доступна версия {latestVersion}."
                    : $"Установлена актуальная версия {CurrentVersion.ToString(3)}."
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Failed("Сервер обновлений не ответил вовремя.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppLogger.Warning("Не удалось проверить обновления.", exception);
            return Failed("Не удалось проверить обновления. Проверь подключение к интернету.");
        }
    }

    public async Task<string> DownloadAsync(
        UpdateCheckResult update,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Requires an available result from CheckAsync. The URL and hash are validated again here
        // before any request.
        if (!update.IsUpdateAvailable || update.LatestVersion is null)
        {
            throw new InvalidOperationException("Доступное обновление не выбрано.");
        }
        var downloadUrl = ValidateRemoteUrl(update.DownloadUrl, "URL загрузки обновления");

        var expectedSha256 = (update.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
        if (expectedSha256.Length != 64 || !expectedSha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("SHA-256 установщика отсутствует или имеет неверный формат.");
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaDuplicateFinder", "Updates");
        Directory.CreateDirectory(folder);
        var fileName = $"MediaDuplicateFinder-Setup-{update.LatestVersion.ToString(update.LatestVersion.Build < 0 ? 2 : 3)}.exe";
        var destinationPath = Path.Combine(folder, fileName);
        // Writing to a ".download" file means the final path only ever receives a file that has
        // passed the hash check.
        var temporaryPath = destinationPath + ".download";
        try
        {
            using var response = await Http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            ValidateRemoteUrl(response.RequestMessage?.RequestUri?.AbsoluteUri ?? downloadUrl, "URL загрузки после перенаправления");
            var contentLength = response.Content.Headers.ContentLength;
            // A null length matches neither relational pattern, so it gets past this check and is
            // rejected separately below.
            if (contentLength is <= 0 or > MaxInstallerBytes)
            {
                throw new InvalidDataException("Размер установщика отсутствует или превышает допустимый предел.");
            }
            if (contentLength is null)
            {
                throw new InvalidDataException("Размер установщика отсутствует.");
            }
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The output stream is disposed at the end of this block, before File.Move, because
            // the open FileShare.None handle would block the move.
            await using (var output = new FileStream(
                             temporaryPath,
                             FileMode.Create,
                             FileAccess.Write,
                             FileShare.None,
                             81920,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[81920];
                long total = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                    if (read == 0) break;
                    total += read;
                    // The running total is checked too, because a server can send more bytes than
                    // its Content-Length declared.
                    if (total > MaxInstallerBytes)
                    {
                        throw new InvalidDataException("Установщик превышает допустимый размер.");
                    }
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Percentage of the declared length; for example, 40 MiB of 80 MiB reports 50.
                    // The clamp keeps the value within 0–100.
                    progress?.Report(Math.Clamp(total / (double)contentLength.Value * 100, 0, 100));
                }
                await output.FlushAsync(cancellationToken);
            }

            var actualSha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            // Both hex strings are decoded to 32-byte arrays and compared with FixedTimeEquals.
            if (!CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(expectedSha256),
                    Convert.FromHexString(actualSha256)))
            {
                throw new InvalidDataException(
                    "SHA-256 загруженного установщика не совпадает с манифестом.");
            }

            // Overwrites any earlier download of the same version.
            File.Move(temporaryPath, destinationPath, overwrite: true);
            progress?.Report(100);
            return destinationPath;
        }
        catch
        {
            // On any failure, including cancellation and a hash mismatch, the partial file is
            // removed; a cleanup error is only logged, and the original exception is rethrown.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (Exception cleanupException)
            {
                AppLogger.Warning("Не удалось удалить незавершённую загрузку обновления.", cleanupException);
            }
            throw;
        }
    }

    /// <summary>
    /// IsConfigured stays true here, which separates a failed check from a missing channel
    /// configuration.
    /// </summary>
    private UpdateCheckResult Failed(string message) => new()
    {
        IsConfigured = true,
        CurrentVersion = CurrentVersion,
        Message = message
    };

    /// <summary>
    /// Rejects relative URLs, embedded user info, fragments and any scheme other than HTTPS. A null
    /// value is treated as empty and fails parsing.
    /// </summary>
    private static string ValidateRemoteUrl(string value, string label)
    {
        if (!Uri.TryCreate((value ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException($"{label} имеет недопустимый формат.");
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException($"{label} должен использовать HTTPS.");
        }
        return uri.AbsoluteUri;
    }

    private static async Task<string> ReadLimitedUtf8Async(
        HttpContent content,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        // The declared length gives an early rejection; the streaming check below still applies
        // when the header is absent or understated.
        if (content.Headers.ContentLength is { } declaredLength && declaredLength > maxBytes)
        {
            throw new InvalidDataException("Манифест обновления слишком большой.");
        }

        await using var input = await content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await input.ReadAsync(
                buffer.AsMemory(0, buffer.Length),
                cancellationToken);
            if (read == 0)
            {
                break;
            }
            // Stops as soon as the buffered total would exceed maxBytes, before that chunk is
            // stored.
            if (output.Length + read > maxBytes)
            {
                throw new InvalidDataException("Манифест обновления слишком большой.");
            }
            output.Write(buffer, 0, read);
        }
        // The whole body is decoded as UTF-8 only after the size limit has held.
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// Returns the trimmed manifest URL, or empty for a missing file, invalid JSON or a read error,
    /// and logs the error.
    /// </summary>
    private string LoadManifestUrl()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return string.Empty;
            var config = JsonSerializer.Deserialize<UpdateChannelConfig>(File.ReadAllText(ConfigPath), JsonOptions);
            return config?.ManifestUrl?.Trim() ?? string.Empty;
        }
        catch (Exception exception)
        {
            AppLogger.Warning("Не удалось прочитать Config/update-channel.json.", exception);
            return string.Empty;
        }
    }
}
