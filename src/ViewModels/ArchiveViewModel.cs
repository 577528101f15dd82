/*
 * Backs a browsable archive view over the media catalog. It loads every catalog entry off the UI
 * thread, corrects stored capture dates, and groups entries into an "all years" node followed by
 * year nodes with month children. Choosing a period, a type filter or search text rebuilds the
 * visible list from the in-memory set, and each change of selection starts a cancellable preview
 * load. Delete and rotate change the file on disk, then patch the catalog repository, the
 * in-memory lists and the period counts in place instead of reloading. InitializeAsync performs
 * the first load, and RefreshCommand reloads and also drops entries whose files are gone.
 */
using MediaDuplicateFinder.Infrastructure;
using MediaDuplicateFinder.Models;
using MediaDuplicateFinder.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MediaDuplicateFinder.ViewModels;

public sealed class ArchiveViewModel : INotifyPropertyChanged
{
    private readonly RawImagePreviewService _rawPreviewService = new();
    private readonly VideoFingerprintService _videoService = new();
    private readonly RecycleBinService _recycleBinService = new();
    private readonly PhotoRotationService _photoRotationService = new();
    private readonly SettingsService _settingsService = new();
    private readonly LicenseService _licenseService = new();
    private bool _isLoading;
    private bool _isInitialized;
    /// <summary>
    /// Full in-memory copy of the catalog. ApplyFilter always derives VisibleItems from this list,
    /// so delete and rotate must update it as well as VisibleItems, or the change is undone on the
    /// next filter.
    /// </summary>
    private List<MediaCatalogEntry> _allItems = [];
    private ObservableCollection<ArchivePeriodNode> _periods = [];
    private ObservableCollection<MediaCatalogEntry> _visibleItems = [];
    private ArchivePeriodNode? _selectedPeriod;
    private string _searchText = string.Empty;
    private string _selectedType = "Все";
    private string _summaryText = "Индекс медиатеки ещё пуст";
    private MediaCatalogEntry? _selectedEntry;
    private MediaFile? _selectedMediaFile;
    private ImageSource? _previewImage;
    /// <summary>
    /// Token source for the preview load in progress. It is replaced on every UpdatePreviewAsync
    /// call, so results from an older selection can be recognised and dropped.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    private bool _confirmBeforeDelete = true;

    public ObservableCollection<ArchivePeriodNode> Periods
    {
        get => _periods;
        private set { _periods = value; OnPropertyChanged(); }
    }

    public ObservableCollection<MediaCatalogEntry> VisibleItems
    {
        get => _visibleItems;
        private set { _visibleItems = value; OnPropertyChanged(); }
    }

    public ObservableCollection<string> TypeFilters { get; } = new(["Все", "Фото", "RAW", "Видео"]);
    public RelayCommand OpenInExplorerCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand DeleteSelectedCommand { get; }
    public RelayCommand RotateLeftCommand { get; }
    public RelayCommand RotateRightCommand { get; }
    public RelayCommand PreviousCommand { get; }
    public RelayCommand NextCommand { get; }

    public ArchiveViewModel()
    {
        // The confirmation setting is read once here. Later changes go through
        // ConfirmBeforeDelete, which writes them back.
        _confirmBeforeDelete = _settingsService.Load().ConfirmArchiveDeletion;
        OpenInExplorerCommand = new(OpenInExplorer, () => SelectedEntry is not null);
        RefreshCommand = new(() => _ = LoadAsync(force: true), () => !IsLoading);
        DeleteSelectedCommand = new(DeleteSelected, () => SelectedEntry is not null);
        RotateLeftCommand = new(() => RotateSelected(-90), CanRotateSelected);
        RotateRightCommand = new(() => RotateSelected(90), CanRotateSelected);
        PreviousCommand = new(() => MoveSelection(-1), () => VisibleItems.Count > 1 && SelectedEntry is not null);
        NextCommand = new(() => MoveSelection(1), () => VisibleItems.Count > 1 && SelectedEntry is not null);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            // Refresh is disabled while loading, so its can-execute state is raised on every
            // change of this flag.
            if (_isLoading == value) return;
            _isLoading = value;
            OnPropertyChanged();
            RefreshCommand?.RaiseCanExecuteChanged();
        }
    }

    public async Task InitializeAsync()
    {
        // The flag is set before the await, so a second call made while the first load is still
        // running returns at once instead of starting another load.
        if (_isInitialized) return;
        _isInitialized = true;
        await LoadAsync(force: false);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Any real change re-runs ApplyFilter at once, which also moves the selection to the
            // first match.
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged();
            ApplyFilter();
        }
    }

    public string SelectedType
    {
        get => _selectedType;
        set
        {
            if (_selectedType == value) return;
            _selectedType = value;
            OnPropertyChanged();
            ApplyFilter();
        }
    }

    public bool ConfirmBeforeDelete
    {
        get => _confirmBeforeDelete;
        set
        {
            if (_confirmBeforeDelete == value) return;
            _confirmBeforeDelete = value;
            OnPropertyChanged();
            // The settings are loaded, changed and saved back, so every other saved setting keeps
            // its stored value.
            var settings = _settingsService.Load();
            settings.ConfirmArchiveDeletion = value;
            _settingsService.Save(settings);
        }
    }

    public ArchivePeriodNode? SelectedPeriod
    {
        get => _selectedPeriod;
        // There is no equality check here, so assigning the same node again still re-runs the
        // filter and resets the selection.
        private set { _selectedPeriod = value; OnPropertyChanged(); ApplyFilter(); }
    }

    public MediaCatalogEntry? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            // Comparison is by reference. A rotated entry is a new object, so assigning it still
            // triggers a fresh preview.
            if (ReferenceEquals(_selectedEntry, value)) return;
            _selectedEntry = value;
            OnPropertyChanged();
            // The preview load is fire-and-forget. UpdatePreviewAsync handles its own cancellation
            // and errors.
            _ = UpdatePreviewAsync();
            RefreshCommands();
        }
    }

    public MediaFile? SelectedMediaFile
    {
        get => _selectedMediaFile;
        private set { _selectedMediaFile = value; OnPropertyChanged(); }
    }

    public ImageSource? PreviewImage
    {
        get => _previewImage;
        private set { _previewImage = value; OnPropertyChanged(); }
    }

    public string SummaryText
    {
        get => _summaryText;
        private set { _summaryText = value; OnPropertyChanged(); }
    }

    public void SelectPeriod(ArchivePeriodNode node)
    {
        // A null node is ignored, which leaves the current period and list unchanged.
        if (node is null) return;
        SelectedPeriod = node;
    }

    private async Task LoadAsync(bool force)
    {
        // Guards against overlapping loads, for example a Refresh click while the first load is
        // still running.
        if (IsLoading) return;

        IsLoading = true;
        SummaryText = force ? "Обновление архива…" : "Загрузка архива…";
        // Clears the selection and preview before the catalog is swapped, so no stale entry stays
        // selected during the load.
        SelectedEntry = null;
        PreviewImage = null;
        SelectedMediaFile = null;
        try
        {
            _allItems = await Task.Run(() =>
            {
                using var repository = new MediaCatalogRepository();
                var entries = repository.LoadAll().ToList();
                var corrected = new List<MediaCatalogEntry>();
                for (var i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    var resolved = CaptureDateResolver.Resolve(
                        entry.FullPath,
                        entry.ArchiveDate,
                        entry.DateSource,
                        entry.LastWriteTime);
                    // An entry is rewritten only when the resolver returns a different date or
                    // date source. Unchanged entries are skipped and never written back.
                    if (resolved.Date == entry.ArchiveDate &&
                        string.Equals(resolved.Source, entry.DateSource, StringComparison.Ordinal))
                        continue;

                    entry = WithArchiveDate(entry, resolved);
                    entries[i] = entry;
                    corrected.Add(entry);
                }

                // Corrections are saved in a single batch and only when at least one entry
                // changed.
                if (corrected.Count > 0)
                    repository.UpdateArchiveDates(corrected);

                // Only a forced refresh checks the disk. A normal load keeps entries even if their
                // files have been removed.
                if (!force) return entries;

                var existing = new List<MediaCatalogEntry>(entries.Count);
                foreach (var entry in entries)
                {
                    // Entries whose files no longer exist are deleted from the repository and left
                    // out of the result.
                    if (File.Exists(entry.FullPath))
                        existing.Add(entry);
                    else
                        repository.Remove(entry.FullPath);
                }
                return existing;
            });

            BuildPeriods();
            // Assigning the first node (normally "all years") triggers ApplyFilter, which fills
            // VisibleItems and the summary. With an empty catalog it is null, and the filter then
            // shows nothing.
            SelectedPeriod = Periods.FirstOrDefault();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Не удалось загрузить индекс медиатеки.", ex);
            _allItems = [];
            // On failure the view is reset to empty collections instead of keeping partial data.
            Periods = [];
            VisibleItems = [];
            SummaryText = "Не удалось загрузить индекс медиатеки.";
        }
        finally
        {
            IsLoading = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Builds a new entry that keeps every property listed below and replaces only the date and its
    /// source. Any property not listed takes its default value in the copy.
    /// </summary>
    private static MediaCatalogEntry WithArchiveDate(
        MediaCatalogEntry entry,
        CaptureDateResolution resolved) => new()
        {
            FullPath = entry.FullPath,
            Name = entry.Name,
            Extension = entry.Extension,
            SourceRoot = entry.SourceRoot,
            MediaType = entry.MediaType,
            Size = entry.Size,
            LastWriteTime = entry.LastWriteTime,
            ArchiveDate = resolved.Date,
            DateSource = resolved.Source,
            CameraModel = entry.CameraModel,
            Width = entry.Width,
            Height = entry.Height,
            DurationSeconds = entry.DurationSeconds,
            BitRate = entry.BitRate
        };

    private void BuildPeriods()
    {
        if (_allItems.Count == 0)
        {
            Periods = [];
            SummaryText = "Индекс медиатеки ещё пуст. Выполни сканирование — файлы появятся здесь автоматически.";
            return;
        }

        // The first node has no Year set. ApplyFilter treats it as "no period filter", and
        // DecrementPeriodCounts finds it by its null Year.
        var all = new ObservableCollection<ArchivePeriodNode>
        {
            new() { Title = "Все годы", Count = _allItems.Count }
        };
        // Years are listed newest first, and months inside each year run from January to December.
        foreach (var yearGroup in _allItems.GroupBy(i => i.ArchiveDate.Year).OrderByDescending(g => g.Key))
        {
            var year = new ArchivePeriodNode { Title = yearGroup.Key.ToString(), Year = yearGroup.Key, Count = yearGroup.Count() };
            foreach (var monthGroup in yearGroup.GroupBy(i => i.ArchiveDate.Month).OrderBy(g => g.Key))
            {
                // Month titles use the ru-RU month name with its first letter capitalised. For
                // March (3) the title is "03 · " followed by that name.
                var monthName = new DateTime(yearGroup.Key, monthGroup.Key, 1).ToString("MMMM", CultureInfo.GetCultureInfo("ru-RU"));
                monthName = char.ToUpper(monthName[0]) + monthName[1..];
                year.Children.Add(new ArchivePeriodNode
                {
                    Title = $"{monthGroup.Key:00} · {monthName}",
                    Year = yearGroup.Key,
                    Month = monthGroup.Key,
                    Count = monthGroup.Count()
                });
            }
            all.Add(year);
        }
        Periods = all;
    }

    private void ApplyFilter()
    {
        IEnumerable<MediaCatalogEntry> query = _allItems;

        // A node with a Year filters by year, and a node that also has a Month narrows it to that
        // month. The all-years node applies no date filter.
        if (SelectedPeriod?.Year is { } year)
        {
            query = query.Where(i => i.ArchiveDate.Year == year);
            if (SelectedPeriod.Month is { } month)
                query = query.Where(i => i.ArchiveDate.Month == month);
        }

        // Photo and RAW are told apart by the duplicate category for the path, and video by
        // IsVideo. The catch-all first entry of TypeFilters, or any unknown value, keeps every
        // type.
        query = SelectedType switch
        {
            "RAW" => query.Where(i => SupportedMedia.GetExactDuplicateCategory(i.FullPath) == "RAW"),
            "Фото" => query.Where(i => SupportedMedia.GetExactDuplicateCategory(i.FullPath) == "Изображения"),
            "Видео" => query.Where(i => SupportedMedia.IsVideo(i.FullPath)),
            _ => query
        };

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search is trimmed and matched case-insensitively against name, full path and
            // camera model. A missing camera model does not match.
            var search = SearchText.Trim();
            query = query.Where(i =>
                i.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                i.FullPath.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (i.CameraModel?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Newest archive date first, with ties ordered by name ignoring case.
        var filtered = query.OrderByDescending(i => i.ArchiveDate).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // A new collection replaces the old one, and the first item is selected, which starts its
        // preview.
        VisibleItems = new ObservableCollection<MediaCatalogEntry>(filtered);
        SelectedEntry = VisibleItems.FirstOrDefault();
        UpdateSummary(filtered.Count);
        RefreshCommands();
    }

    private void UpdateSummary(int visibleCount)
    {
        // The count uses the N0 format, so large numbers get the current culture's group
        // separators.
        SummaryText = _allItems.Count == 0
            ? "Индекс медиатеки ещё пуст. Выполни сканирование — файлы появятся здесь автоматически."
            : $"Показано: {visibleCount:N0} из {_allItems.Count:N0} · файлы остаются в исходных папках";
    }

    private async Task UpdatePreviewAsync()
    {
        // Cancels and disposes the previous load's source first. Every await below checks its own
        // token, so a slower earlier load cannot overwrite the preview of a newer selection.
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = new CancellationTokenSource();
        var token = _previewCts.Token;
        PreviewImage = null;
        SelectedMediaFile = SelectedEntry?.ToMediaFile();
        var file = SelectedMediaFile;
        // Missing files leave the preview empty. Videos and other non-image files get
        // SelectedMediaFile but no PreviewImage.
        if (file is null || !File.Exists(file.FullPath)) return;

        try
        {
            if (SupportedMedia.IsRawImage(file.FullPath))
            {
                // RAW previews come from the preview service, limited to 2400 pixels.
                var preview = await Task.Run(() => _rawPreviewService.LoadPreview(file.FullPath, 2400, token), token);
                if (!token.IsCancellationRequested) PreviewImage = preview.Bitmap;
                return;
            }

            if (SupportedMedia.IsImage(file.FullPath))
            {
                var bitmap = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    // The share flags let other processes keep writing to or deleting the file
                    // while it is read.
                    using var stream = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole image before the stream is disposed. Freeze then
                    // lets the bitmap built on the worker thread be used by the UI thread.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    image.DecodePixelWidth = 2400;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }, token);
                if (!token.IsCancellationRequested) PreviewImage = bitmap;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLogger.Error("Не удалось показать файл архива: " + file.FullPath, ex); }
    }

    private void DeleteSelected()
    {
        var entry = SelectedEntry;
        if (entry is null) return;
        // The license check runs before the confirmation dialog, so a blocked user is not asked to
        // confirm first.
        if (!EnsureDeletionAllowed(1)) return;
        if (ConfirmBeforeDelete)
        {
            var result = MessageBox.Show(
                "Переместить файл в Корзину?\n\n" + entry.Name + "\n" + entry.DirectoryPath,
                "Удаление из архива", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
        }

        try
        {
            // Remembers the position so the item that moves into this slot can be selected
            // afterwards. An entry not found in the list counts as position 0.
            var removedIndex = Math.Max(0, VisibleItems.IndexOf(entry));
            _previewCts?.Cancel();
            PreviewImage = null;
            SelectedMediaFile = null;

            var movedToRecycle = false;
            // A file already missing from disk skips the Recycle Bin and is only removed from the
            // catalog. Such deletions are not counted for the license.
            if (File.Exists(entry.FullPath))
            {
                _recycleBinService.MoveToRecycleBin(entry.FullPath);
                // The move is trusted only if the file is really gone. Otherwise an exception is
                // thrown and the catalog is left unchanged.
                movedToRecycle = !File.Exists(entry.FullPath);
                if (!movedToRecycle)
                    throw new IOException("Файл остался на исходном месте после отправки в Корзину.");
            }

            if (movedToRecycle)
                _licenseService.RecordSuccessfulDeletion(1);

            using (var repository = new MediaCatalogRepository())
            {
                repository.Remove(entry.FullPath);
            }
            // Removing the file from scan sessions is best effort. Its failure does not undo the
            // deletion.
            try
            {
                using var sessionRepository = new ScanSessionRepository();
                sessionRepository.RemoveFile(entry.FullPath);
            }
            catch { }
            _allItems.RemoveAll(i => string.Equals(i.FullPath, entry.FullPath, StringComparison.OrdinalIgnoreCase));
            VisibleItems.Remove(entry);
            // Counts are lowered in place instead of rebuilding the tree, so the chosen period and
            // expanded nodes stay as they are.
            DecrementPeriodCounts(entry);
            UpdateSummary(VisibleItems.Count);
            // With 5 visible items and the last one (index 4) deleted, 4 remain and index min(4,
            // 3) = 3 is selected. When none remain, the selection is cleared.
            SelectedEntry = VisibleItems.Count > 0 ? VisibleItems[Math.Min(removedIndex, VisibleItems.Count - 1)] : null;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Не удалось удалить файл из архива: " + entry.FullPath, ex);
            MessageBox.Show(ex.Message, "Не удалось удалить файл", MessageBoxButton.OK, MessageBoxImage.Error);
            // The preview was cleared before the attempt, so it is reloaded for the entry that is
            // still selected.
            _ = UpdatePreviewAsync();
        }
    }

    private bool EnsureDeletionAllowed(int requestedCount)
    {
        var check = _licenseService.CheckDeletion(requestedCount);
        if (check.IsAllowed) return true;

        // The activation dialog is owned by the active window, or by the main window if none is
        // active.
        var owner = Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(window => window.IsActive)
            ?? Application.Current?.MainWindow;

        var window = new ActivationWindow(_licenseService, check.Message)
        {
            Owner = owner
        };
        // Deletion goes ahead only if the dialog returns true and a second license check now
        // allows it.
        return window.ShowDialog() == true && _licenseService.CheckDeletion(requestedCount).IsAllowed;
    }

    /// <summary>
    /// RAW files are never offered for rotation, whatever PhotoRotationService.CanRotate reports.
    /// </summary>
    private bool CanRotateSelected() =>
        SelectedEntry is not null &&
        !SupportedMedia.IsRawImage(SelectedEntry.FullPath) &&
        PhotoRotationService.CanRotate(SelectedEntry.FullPath);

    private void RotateSelected(int degrees)
    {
        var entry = SelectedEntry;
        if (entry is null) return;
        try
        {
            // Cancels and clears the preview before the file is rewritten, so the old image is not
            // shown over the new content.
            _previewCts?.Cancel();
            PreviewImage = null;
            SelectedMediaFile = null;

            _photoRotationService.Rotate(entry.FullPath, degrees);

            // Size and write time are read again from the rewritten file. Width and Height are
            // swapped because each step is a 90-degree turn.
            var info = new FileInfo(entry.FullPath);
            var updated = new MediaCatalogEntry
            {
                FullPath = entry.FullPath,
                Name = entry.Name,
                Extension = entry.Extension,
                SourceRoot = entry.SourceRoot,
                MediaType = entry.MediaType,
                Size = info.Length,
                LastWriteTime = info.LastWriteTime,
                ArchiveDate = entry.ArchiveDate,
                DateSource = entry.DateSource,
                CameraModel = entry.CameraModel,
                Width = entry.Height,
                Height = entry.Width,
                DurationSeconds = entry.DurationSeconds,
                BitRate = entry.BitRate
            };

            // The entry is replaced in both lists, so a later ApplyFilter shows the rotated data.
            var allIndex = _allItems.FindIndex(i => string.Equals(i.FullPath, entry.FullPath, StringComparison.OrdinalIgnoreCase));
            if (allIndex >= 0) _allItems[allIndex] = updated;
            var visibleIndex = VisibleItems.IndexOf(entry);
            if (visibleIndex >= 0) VisibleItems[visibleIndex] = updated;

            using (var repository = new MediaCatalogRepository())
            {
                repository.Upsert(updated);
            }

            // Cached data and scan-session records for this path describe the old content, so they
            // are removed on a best-effort basis.
            try
            {
                using var cacheRepository = new CacheRepository();
                cacheRepository.Remove(entry.FullPath);
            }
            catch { }
            try
            {
                using var sessionRepository = new ScanSessionRepository();
                sessionRepository.RemoveFile(entry.FullPath);
            }
            catch { }

            // A new reference, so the setter loads a fresh preview of the rotated image.
            SelectedEntry = updated;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Не удалось повернуть фотографию: " + entry.FullPath, ex);
            MessageBox.Show(ex.Message, "Не удалось повернуть фотографию", MessageBoxButton.OK, MessageBoxImage.Error);
            // If the entry is still selected, this assignment is a no-op because the reference is
            // unchanged. The explicit call below is what restores the preview.
            SelectedEntry = entry;
            _ = UpdatePreviewAsync();
        }
    }

    /// <summary>
    /// Decreases the all-years node, the entry's year node and its month child by one, never going
    /// below zero. If no matching year node is found, the month is not touched.
    /// </summary>
    private void DecrementPeriodCounts(MediaCatalogEntry entry)
    {
        var allPeriod = Periods.FirstOrDefault(p => p.Year is null);
        if (allPeriod is not null) allPeriod.Count = Math.Max(0, allPeriod.Count - 1);

        var yearPeriod = Periods.FirstOrDefault(p => p.Year == entry.ArchiveDate.Year && p.Month is null);
        if (yearPeriod is null) return;
        yearPeriod.Count = Math.Max(0, yearPeriod.Count - 1);

        var monthPeriod = yearPeriod.Children.FirstOrDefault(p => p.Month == entry.ArchiveDate.Month);
        if (monthPeriod is not null) monthPeriod.Count = Math.Max(0, monthPeriod.Count - 1);
    }

    private void MoveSelection(int delta)
    {
        if (SelectedEntry is null || VisibleItems.Count == 0) return;
        var index = VisibleItems.IndexOf(SelectedEntry);
        if (index < 0) index = 0;
        // Movement is clamped, not wrapped. Previous at index 0 stays at 0, and an entry not found
        // in the list is treated as index 0.
        var next = Math.Clamp(index + delta, 0, VisibleItems.Count - 1);
        SelectedEntry = VisibleItems[next];
    }

    private void OpenInExplorer()
    {
        if (SelectedEntry is null) return;
        // The /select argument opens the containing folder with the file highlighted. Failures are
        // only logged.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + SelectedEntry.FullPath + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { AppLogger.Error("Не удалось открыть файл архива в Проводнике.", ex); }
    }

    /// <summary>
    /// Called after every change of selection, list or loading state, so the buttons re-query their
    /// can-execute conditions.
    /// </summary>
    private void RefreshCommands()
    {
        OpenInExplorerCommand?.RaiseCanExecuteChanged();
        DeleteSelectedCommand?.RaiseCanExecuteChanged();
        RotateLeftCommand?.RaiseCanExecuteChanged();
        RotateRightCommand?.RaiseCanExecuteChanged();
        PreviousCommand?.RaiseCanExecuteChanged();
        NextCommand?.RaiseCanExecuteChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
