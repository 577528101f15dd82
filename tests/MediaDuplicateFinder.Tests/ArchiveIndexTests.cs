using MediaDuplicateFinder.Models;
using MediaDuplicateFinder.Services;
using Xunit;

namespace MediaDuplicateFinder.Tests;

public sealed class ArchiveIndexTests
{
    private static MediaFile NewFile(string root, string name, DateTime captured, long size = 1000) => new()
    {
        FullPath = Path.Combine(root, name),
        Name = name,
        Extension = Path.GetExtension(name),
        SourceRoot = root,
        MediaType = SupportedMedia.GetExactDuplicateCategory(name),
        Size = size,
        LastWriteTime = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Local),
        CaptureTime = captured,
        CaptureTimeSource = "EXIF"
    };

    private static List<MediaCatalogEntry> LoadUnder(MediaCatalogRepository repository, params string[] roots) =>
        repository.LoadAll().Where(entry => roots.Contains(entry.SourceRoot)).ToList();

    [Fact]
    public void ReplaceRootsReplacesOneRootKeepsAnotherAndLoadsNewestFirst()
    {
        var rootA = TestEnvironment.NewFolder();
        var rootB = TestEnvironment.NewFolder();
        using var repository = new MediaCatalogRepository();

        repository.ReplaceRoots([rootA], [NewFile(rootA, "a1.jpg", new DateTime(2020, 1, 1)), NewFile(rootA, "a2.jpg", new DateTime(2022, 1, 1))]);
        repository.ReplaceRoots([rootB], [NewFile(rootB, "b1.mp4", new DateTime(2021, 1, 1)), NewFile(rootB, "notes.txt", new DateTime(2023, 1, 1))]);
        repository.ReplaceRoots([rootA], [NewFile(rootA, "a3.cr2", new DateTime(2019, 1, 1)), NewFile(rootA, "a4.png", new DateTime(2023, 6, 1))]);

        var entries = LoadUnder(repository, rootA, rootB);
        Assert.Equal(["a4.png", "b1.mp4", "a3.cr2"], entries.Select(entry => entry.Name));
        Assert.Equal(new DateTime(2023, 6, 1), entries[0].ArchiveDate);
        Assert.Equal("EXIF", entries[0].DateSource);
    }

    [Fact]
    public void GetCurrentFindsEntryOnlyWhileSizeAndWriteTimeMatch()
    {
        var root = TestEnvironment.NewFolder();
        var file = NewFile(root, "IMG_20190902_184043.jpg", new DateTime(2019, 9, 2, 18, 40, 43), size: 4096);
        using var repository = new MediaCatalogRepository();
        repository.ReplaceRoots([root], [file]);
        var ticks = file.LastWriteTime.ToUniversalTime().Ticks;

        var entry = repository.GetCurrent(file.FullPath.ToUpperInvariant(), 4096, ticks);
        Assert.NotNull(entry);
        Assert.Equal(file.LastWriteTime, entry.LastWriteTime);
        Assert.Null(repository.GetCurrent(file.FullPath, 4097, ticks));
        Assert.Null(repository.GetCurrent(file.FullPath, 4096, ticks + 1));
    }

    [Fact]
    public void UpdateArchiveDatesRemoveAndClearAll()
    {
        var root = TestEnvironment.NewFolder();
        using var repository = new MediaCatalogRepository();
        repository.ReplaceRoots([root], [NewFile(root, "x.jpg", new DateTime(2020, 1, 1)), NewFile(root, "y.jpg", new DateTime(2021, 1, 1))]);
        var x = LoadUnder(repository, root).Single(entry => entry.Name == "x.jpg");

        repository.UpdateArchiveDates([new MediaCatalogEntry
        {
            FullPath = x.FullPath, Name = x.Name, Extension = x.Extension, SourceRoot = x.SourceRoot, MediaType = x.MediaType,
            ArchiveDate = new DateTime(2025, 3, 4, 5, 6, 7), DateSource = "Имя файла"
        }]);
        var updated = LoadUnder(repository, root);
        Assert.Equal("x.jpg", updated[0].Name);
        Assert.Equal(new DateTime(2025, 3, 4, 5, 6, 7), updated[0].ArchiveDate);
        Assert.Equal("Имя файла", updated[0].DateSource);

        repository.Remove(x.FullPath);
        Assert.Equal(["y.jpg"], LoadUnder(repository, root).Select(entry => entry.Name));

        repository.ClearAll();
        Assert.Empty(repository.LoadAll());
    }

    [Fact]
    public void FingerprintCacheMissesOnceFileChanged()
    {
        var root = TestEnvironment.NewFolder();
        var file = NewFile(root, "photo.jpg", new DateTime(2020, 1, 1), size: 2048);
        file.QuickHash = "quick";
        file.FullHash = "full";
        file.PerceptualHash = 0xABCDEF;
        file.Width = 640;
        file.Height = 480;
        var ticks = file.LastWriteTime.ToUniversalTime().Ticks;
        using var cache = new CacheRepository();

        cache.Upsert(file);
        var cached = cache.GetCurrent(file.FullPath, 2048, ticks);
        Assert.NotNull(cached);
        Assert.Equal(("quick", "full", "0000000000ABCDEF", 640, 480), (cached.QuickHash, cached.FullHash, cached.PerceptualHash, cached.Width, cached.Height));
        Assert.Null(cache.GetCurrent(file.FullPath, 2049, ticks));
        Assert.Null(cache.GetCurrent(file.FullPath, 2048, ticks - 1));
        Assert.Equal("full", cache.LoadAllFingerprints()[file.FullPath.ToUpperInvariant()].FullHash);

        cache.Remove(file.FullPath);
        Assert.Null(cache.GetCurrent(file.FullPath, 2048, ticks));
    }

    [Fact]
    public void ScanInventoryIsKeptPerRootUntilClearAll()
    {
        var rootA = TestEnvironment.NewFolder();
        var rootB = TestEnvironment.NewFolder();
        var a = NewFile(rootA, "a.jpg", new DateTime(2020, 1, 1));
        var b = NewFile(rootB, "b.jpg", new DateTime(2020, 1, 1));
        using var cache = new CacheRepository();

        cache.ApplyInventoryChanges([a, b], []);
        var inventory = cache.LoadInventory([rootA]);
        Assert.Equal([a.FullPath], inventory.Keys);
        Assert.Equal(a.LastWriteTime.ToUniversalTime().Ticks, inventory[a.FullPath].LastWriteUtcTicks);

        cache.ApplyInventoryChanges([], [a.FullPath]);
        Assert.Empty(cache.LoadInventory([rootA]));
        Assert.Single(cache.LoadInventory([rootB]));

        cache.Upsert(b);
        cache.ClearAll();
        Assert.Empty(cache.LoadInventory([rootB]));
        Assert.Empty(cache.LoadAllFingerprints());
    }

    [Fact]
    public void CaptureDateResolverPrefersCameraNameOverFileDateAndFarMetadata()
    {
        const string path = "IMG_20190902_184043.jpg";
        var fromName = new DateTime(2019, 9, 2, 18, 40, 43);
        var lastWrite = new DateTime(2024, 1, 1);

        Assert.Equal(new CaptureDateResolution(fromName, "Имя файла", true), CaptureDateResolver.Resolve(path, lastWrite, "Дата файла", lastWrite));
        Assert.Equal(new CaptureDateResolution(fromName, "Имя файла", true), CaptureDateResolver.Resolve(path, fromName.AddDays(8), "EXIF", lastWrite));
        Assert.Equal(new CaptureDateResolution(fromName.AddDays(6), "EXIF", false), CaptureDateResolver.Resolve(path, fromName.AddDays(6), "EXIF", lastWrite));
        Assert.Equal(new CaptureDateResolution(lastWrite, "Дата файла", false), CaptureDateResolver.Resolve("holiday.jpg", null, null, lastWrite));
    }
}
