using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MediaDuplicateFinder.Models;
using MediaDuplicateFinder.Services;
using Xunit;

namespace MediaDuplicateFinder.Tests;

/// <summary>
/// Заглушка сервера обновлений на 127.0.0.1; её сертификат добавлен в доверенные
/// корневые сертификаты временной домашней папки тестов.
/// </summary>
public sealed class UpdateServerFixture : IDisposable
{
    private readonly StubServer _server;

    public int Port { get; } = TestEnvironment.FreePort();

    public byte[] Installer { get; } = RandomNumberGenerator.GetBytes(200_000);

    public UpdateServerFixture()
    {
        var folder = TestEnvironment.NewFolder();
        var installerPath = Path.Combine(folder, "setup.exe");
        var certificatePath = Path.Combine(folder, "update-server.pem");
        File.WriteAllBytes(installerPath, Installer);
        _server = new StubServer("UpdateServer", Port.ToString(), "99.0.0", installerPath, certificatePath);

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509Certificate2.CreateFromPem(File.ReadAllText(certificatePath)));
    }

    public void Dispose() => _server.Dispose();
}

public sealed class UpdateServiceTests : IClassFixture<UpdateServerFixture>
{
    private readonly UpdateServerFixture _server;
    private readonly string _installerPath = Path.Combine(TestEnvironment.DataFolder, "Updates", "MediaDuplicateFinder-Setup-99.0.0.exe");

    public UpdateServiceTests(UpdateServerFixture server) => _server = server;

    private static void UseManifest(string? url)
    {
        var config = TestEnvironment.ConfigFile("update-channel.json");
        if (url is null) File.Delete(config);
        else File.WriteAllText(config, $$"""{ "manifestUrl": "{{url}}" }""");
    }

    [Fact]
    public async Task WithoutChannelConfigTheCheckIsNotConfigured()
    {
        UseManifest(null);
        var result = await new UpdateService().CheckAsync(CancellationToken.None);
        Assert.False(result.IsConfigured);
        Assert.Equal("Канал обновлений пока не настроен.", result.Message);
    }

    [Fact]
    public async Task ManifestOverPlainHttpFails()
    {
        UseManifest($"http://127.0.0.1:{_server.Port}/manifest.json");
        var result = await new UpdateService().CheckAsync(CancellationToken.None);
        Assert.True(result.IsConfigured);
        Assert.False(result.IsUpdateAvailable);
        Assert.Equal("Не удалось проверить обновления. Проверь подключение к интернету.", result.Message);
        Assert.Contains("URL манифеста должен использовать HTTPS.", File.ReadAllText(AppLogger.CurrentLogPath));
    }

    [Fact]
    public async Task NewerVersionIsFoundAndItsInstallerDownloaded()
    {
        UseManifest($"https://127.0.0.1:{_server.Port}/manifest.json");
        var service = new UpdateService();
        var result = await service.CheckAsync(CancellationToken.None);
        Assert.True(result.IsUpdateAvailable, result.Message);
        Assert.Equal(new Version(99, 0, 0), result.LatestVersion);
        Assert.Equal("Доступна версия 99.0.0.", result.Message);
        Assert.Contains("99.0.0", result.ReleaseNotes);

        var path = await service.DownloadAsync(result, null, CancellationToken.None);
        Assert.Equal(_installerPath, path);
        Assert.Equal(_server.Installer, File.ReadAllBytes(path));

        // Версию из двух чисел («99.1») Version.TryParse принимает, и установщик для неё тоже загружается.
        var shortVersion = new UpdateCheckResult
        {
            IsConfigured = true,
            IsUpdateAvailable = true,
            CurrentVersion = result.CurrentVersion,
            LatestVersion = Version.Parse("99.1"),
            DownloadUrl = result.DownloadUrl,
            Sha256 = result.Sha256
        };
        path = await service.DownloadAsync(shortVersion, null, CancellationToken.None);
        Assert.Equal("MediaDuplicateFinder-Setup-99.1.exe", Path.GetFileName(path));
        Assert.Equal(_server.Installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task InstallerWithAnotherHashIsRejectedAndLeavesNoFile()
    {
        UseManifest($"https://127.0.0.1:{_server.Port}/manifest.json");
        var service = new UpdateService();
        var result = await service.CheckAsync(CancellationToken.None);
        Directory.CreateDirectory(Path.GetDirectoryName(_installerPath)!);
        File.Delete(_installerPath);
        var tampered = new UpdateCheckResult
        {
            IsConfigured = true,
            IsUpdateAvailable = true,
            CurrentVersion = result.CurrentVersion,
            LatestVersion = result.LatestVersion,
            DownloadUrl = result.DownloadUrl,
            Sha256 = new string('0', 64)
        };

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(tampered, null, CancellationToken.None));
        Assert.Equal("SHA-256 загруженного установщика не совпадает с манифестом.", error.Message);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(_installerPath)!));
    }
}
