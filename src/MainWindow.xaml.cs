/*
 * Code-behind for the main window: it shows the license plan, refreshes the license when the
 * window loads, and opens the archive and activation windows. It also indexes a chosen folder into
 * the media catalog on a background thread, checks for updates and then downloads and launches an
 * installer, and clears the catalog and fingerprint cache. The three service fields live as long
 * as the window and are shared by the handlers. PlanText is re-read after each step that can
 * change the license.
 */
using System.Diagnostics;
using System.Windows;
using MediaDuplicateFinder.Infrastructure;
using MediaDuplicateFinder.Models;
using MediaDuplicateFinder.Services;
using Microsoft.Win32;

namespace MediaDuplicateFinder;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same license service instance is handed to ActivationWindow, so the plan read back
    /// afterwards reflects anything done there.
    /// </summary>
    private readonly LicenseService _licenseService = new();
    private readonly UpdateService _updateService = new();
    private readonly MediaMetadataService _metadataService = new();

    public MainWindow()
    {
        InitializeComponent();
        DarkWindow.Enable(this);
        // Shows the plan from GetState right away, before the asynchronous refresh in
        // Window_Loaded finishes.
        PlanText.Text = _licenseService.GetState().PlanText;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Лицензия проверяется через License Server при каждом запуске.
        var result = await _licenseService.RefreshIfNeededAsync();
        // A status message appears only when a refresh was actually attempted, but the plan text
        // is updated either way.
        if (result.Attempted)
            StatusText.Text = result.Message;
        PlanText.Text = result.State.PlanText;
    }

    private void OpenArchive_Click(object sender, RoutedEventArgs e)
    {
        new ArchiveWindow { Owner = this }.Show();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes, so the plan text is re-read after any
        // activation made in it.
        new ActivationWindow(_licenseService) { Owner = this }.ShowDialog();
        PlanText.Text = _licenseService.GetState().PlanText;
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Папка для архива" };
        // Cancel or closing the dialog leaves everything unchanged.
        if (dialog.ShowDialog(this) != true) return;

        var folder = dialog.FolderName;
        // Disabling the button keeps a second indexing run from starting while this one runs;
        // finally re-enables it even on failure.
        AddFolderButton.IsEnabled = false;
        StatusText.Text = "Индексация папки " + folder + "…";
        try
        {
            // Task.Run keeps enumeration and metadata reading off the UI thread, and the await
            // resumes here, so StatusText can be set directly.
            var count = await Task.Run(() => IndexFolderAsync(folder));
            StatusText.Text = $"Проиндексировано файлов: {count:N0}. Они появятся в архиве при следующей загрузке.";
        }
        catch (Exception ex)
        {
            // An exception before ReplaceRoots means the catalog is not replaced for this folder.
            AppLogger.Error("Не удалось проиндексировать папку: " + folder, ex);
            StatusText.Text = "Не удалось проиндексировать папку: " + ex.Message;
        }
        finally
        {
            AddFolderButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Walks the folder recursively and keeps only archive media. It reuses catalog entries whose
    /// path, size and write time still match, and reads metadata only for the rest. Then it hands
    /// the full list to the catalog in one call. For example, 10 media files with 7 unchanged give
    /// 3 metadata reads and a returned count of 10.
    /// </summary>
    private async Task<int> IndexFolderAsync(string folder)
    {
        // IgnoreInaccessible skips folders that deny access instead of aborting the whole walk.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var files = new List<MediaFile>();
        using var repository = new MediaCatalogRepository();
        foreach (var path in Directory.EnumerateFiles(folder, "*", options).Where(SupportedMedia.IsArchiveMedia))
        {
            var info = new FileInfo(path);
            // A changed size or last-write time misses here, so that file is read again as new.
            var known = repository.GetCurrent(path, info.Length, info.LastWriteTimeUtc.Ticks);
            if (known is not null)
            {
                files.Add(known.ToMediaFile());
                continue;
            }

            var file = new MediaFile
            {
                FullPath = path,
                Name = info.Name,
                Extension = info.Extension,
                SourceRoot = folder,
                Size = info.Length,
                LastWriteTime = info.LastWriteTime,
                MediaType = SupportedMedia.GetExactDuplicateCategory(path)
            };
            await _metadataService.EnsureArchiveMetadataAsync(file, CancellationToken.None);
            files.Add(file);
        }

        // Reused and newly read entries both go in, so the list passed here is everything found
        // under the folder.
        repository.ReplaceRoots([folder], files);
        return files.Count;
    }

    /// <summary>
    /// Checks for an update, asks the user, downloads with visible progress, then starts the
    /// installer and shuts the app down.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdatesButton.IsEnabled = false;
        StatusText.Text = "Проверка обновлений…";
        try
        {
            var update = await _updateService.CheckAsync(CancellationToken.None);
            StatusText.Text = update.Message;
            // With no update the check message stays in the status bar, and finally restores the
            // button.
            if (!update.IsUpdateAvailable) return;

            var answer = MessageBox.Show(
                this,
                update.Message + "\n\n" + update.ReleaseNotes + "\n\nСкачать и установить обновление?",
                "Обновление",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            DownloadProgressBar.Value = 0;
            DownloadProgressBar.Visibility = Visibility.Visible;
            // Progress<double> is created on the UI thread and posts its callbacks back to it, so
            // the bar and status text can be set inside the callback.
            var progress = new Progress<double>(percent =>
            {
                DownloadProgressBar.Value = percent;
                StatusText.Text = $"Загрузка обновления: {percent:0}%";
            });
            var installerPath = await _updateService.DownloadAsync(update, progress, CancellationToken.None);

            // Программа закрывается, чтобы установщик смог заменить её файлы.
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            // Reached only if the installer process started without throwing; otherwise the catch
            // reports the error and the app stays open.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Не удалось загрузить обновление.", ex);
            StatusText.Text = "Не удалось загрузить обновление: " + ex.Message;
        }
        finally
        {
            // Finally also runs on the early returns, so the bar is hidden and the button
            // re-enabled in every case.
            DownloadProgressBar.Visibility = Visibility.Collapsed;
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // The same cache connection gives the database size both before and after clearing.
        using var cache = new CacheRepository();
        // Dividing bytes by 1048576 gives megabytes with up to two decimals, e.g. 5767168 bytes
        // shows as 5.5.
        var answer = MessageBox.Show(
            this,
            $"Размер базы: {cache.GetDatabaseSizeBytes() / 1048576.0:0.##} МБ.\n\nОчистить индекс архива и кэш отпечатков?",
            "Очистить кэш",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Answering No returns before either store is touched; otherwise the catalog is cleared
        // first, then the cache.
        if (answer != MessageBoxResult.Yes) return;

        using (var catalog = new MediaCatalogRepository())
        {
            catalog.ClearAll();
        }
        cache.ClearAll();
        StatusText.Text = $"Кэш очищен. Размер базы: {cache.GetDatabaseSizeBytes() / 1048576.0:0.##} МБ.";
    }
}
