/*
 * Appends timestamped diagnostic entries to a per-day log file under local application data.
 * Initialize does one-time setup: it creates the folder, cleans up old logs and writes a startup
 * line. Info, Warning and Error all funnel into Write, which formats the entry outside the lock
 * and appends it under the shared Sync lock. Write recreates the folder itself, and file errors
 * are swallowed so logging never throws to callers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace MediaDuplicateFinder.Services;

public static class AppLogger
{
    /// <summary>
    /// Guards both the one-time setup flag and file appends; Initialize logs while holding it,
    /// which works because Monitor locks are re-entrant on the same thread.
    /// </summary>
    private static readonly object Sync = new();
    private static bool _initialized;

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaDuplicateFinder");

    public static string LogDirectory =>
        Path.Combine(DataDirectory, "Logs");

    /// <summary>
    /// Evaluated on every write, so entries switch to a new file when the local date changes.
    /// </summary>
    public static string CurrentLogPath =>
        Path.Combine(LogDirectory, $"app-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Initialize()
    {
        lock (Sync)
        {
            if (_initialized)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(LogDirectory);
                CleanupOldLogs();
                // Set only after folder creation succeeds; if that throws, the flag stays false
                // and a later call retries the setup.
                _initialized = true;
                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";
                Info($"Media Duplicate Finder {version} started. OS: {Environment.OSVersion}; 64-bit process: {Environment.Is64BitProcess}.");
            }
            catch
            {
                // Логирование не должно мешать работе программы.
            }
        }
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warning(string message, Exception? exception = null) => Write("WARN", message, exception);

    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var builder = new StringBuilder();
            builder.Append('[')
                   .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
                   .Append("] ")
                   .Append(level)
                   .Append("  ")
                   .AppendLine(message);
            if (exception is not null)
            {
                // Exception text, including type and stack trace, goes on its own lines after the
                // message.
                builder.AppendLine(exception.ToString());
            }

            lock (Sync)
            {
                File.AppendAllText(CurrentLogPath, builder.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Диагностический журнал не должен прерывать сканирование.
        }
    }

    private static void CleanupOldLogs()
    {
        try
        {
            // Age is judged by last write time, and only files matching the app-*.log pattern are
            // considered.
            var threshold = DateTime.Now.AddDays(-30);
            foreach (var file in Directory.EnumerateFiles(LogDirectory, "app-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < threshold)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Пропускаем файл, к которому временно закрыт доступ.
                }
            }
        }
        catch
        {
            // Очистка журналов не является критичной.
        }
    }
}
