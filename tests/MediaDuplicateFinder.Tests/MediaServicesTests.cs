using System.Diagnostics;
using MediaDuplicateFinder.Services;
using Xunit;

namespace MediaDuplicateFinder.Tests;

public sealed class MediaServicesTests
{
    [Fact]
    public void SupportedMediaCategoriesDriveTheArchiveTypeFilter()
    {
        Assert.Equal("Изображения", SupportedMedia.GetExactDuplicateCategory(@"C:\Фото\beach.jpg"));
        Assert.Equal("RAW", SupportedMedia.GetExactDuplicateCategory("DSC_0001.NEF"));
        Assert.False(SupportedMedia.IsImage("DSC_0001.NEF"));
        Assert.Equal("Видео", SupportedMedia.GetExactDuplicateCategory("clip.mov"));
        Assert.NotEqual("Изображения", SupportedMedia.GetExactDuplicateCategory("notes.txt"));
        Assert.False(SupportedMedia.IsArchiveMedia("notes.txt"));
    }

    [Fact]
    public async Task VideoProbeReadsCreationTimeAndNullWithoutIt()
    {
        var service = new VideoFingerprintService();
        Assert.True(service.IsAvailable, "ffprobe не найден: установи ffmpeg.");
        var folder = TestEnvironment.NewFolder();
        var tagged = Path.Combine(folder, "tagged.mp4");
        var plain = Path.Combine(folder, "plain.mp4");
        MakeClip(tagged, "-metadata", "creation_time=2019-09-02T18:40:43Z");
        MakeClip(plain, "-map_metadata", "-1");

        var expected = new DateTime(2019, 9, 2, 18, 40, 43, DateTimeKind.Utc).ToLocalTime();
        Assert.Equal(expected, await service.ProbeCaptureTimeAsync(tagged, CancellationToken.None));
        Assert.Null(await service.ProbeCaptureTimeAsync(plain, CancellationToken.None));
    }

    private static void MakeClip(string path, params string[] metadata)
    {
        var startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in new[] { "-y", "-v", "error", "-f", "lavfi", "-i", "color=c=black:s=64x64:d=1", "-c:v", "mpeg4" }.Concat(metadata).Append(path))
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    [Fact]
    public void SettingsDefaultToConfirmationAndKeepSavedValue()
    {
        var service = new SettingsService();
        var path = Path.Combine(TestEnvironment.DataFolder, "settings.json");
        File.Delete(path);
        Assert.True(service.Load().ConfirmArchiveDeletion);

        File.WriteAllText(path, "{ повреждённый");
        Assert.True(service.Load().ConfirmArchiveDeletion);

        var settings = service.Load();
        settings.ConfirmArchiveDeletion = false;
        service.Save(settings);
        Assert.False(new SettingsService().Load().ConfirmArchiveDeletion);
    }
}
