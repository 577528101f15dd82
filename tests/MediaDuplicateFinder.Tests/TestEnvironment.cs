using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaDuplicateFinder.Tests;

/// <summary>
/// Данные программы (LocalApplicationData) и домашняя папка тестов — во временной папке, не у пользователя.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "mdf-tests-" + Guid.NewGuid().ToString("N"));

    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaDuplicateFinder");

    [ModuleInitializer]
    internal static void Initialize()
    {
        // GetFolderPath отдаёт папку, только если она уже есть.
        Directory.CreateDirectory(Path.Combine(Root, "data", "MediaDuplicateFinder"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { }
        };
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string ConfigFile(string name)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Config");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Заглушка сервера из stubs/, запущенная так же, как в README, но из уже собранной сборки.
/// </summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer(string name, params string[] arguments)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var repository = output;
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs")))
            repository = repository.Parent ?? throw new DirectoryNotFoundException("stubs/ не найдена.");
        var configuration = output.Parent!.Name;
        var assembly = Path.Combine(repository.FullName, "stubs", name, "bin", configuration, "net10.0", name + ".dll");

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        startInfo.ArgumentList.Add(assembly);
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        _process = Process.Start(startInfo)!;

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (_process.StandardOutput.ReadLine() is { } line)
        {
            if (line.Contains("Now listening on", StringComparison.Ordinal)) return;
            if (DateTime.UtcNow > deadline) break;
        }
        Dispose();
        throw new InvalidOperationException($"Заглушка {name} не запустилась.");
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
