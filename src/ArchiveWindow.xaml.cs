/*
 * Hosts the archive browser: it creates an ArchiveViewModel as the data context, initializes it
 * when the window loads, passes period-tree selections to it and opens a modal preview window from
 * the button, the preview and grid double-clicks. A separate ScrollBar mirrors the vertical
 * scrolling of the files grid. The grid's inner ScrollViewer is found in the visual tree and
 * cached. Each scroll change copies its range and offset into the bar, and moving the bar scrolls
 * the viewer back. A flag stops these two directions from feeding each other, and the mouse wheel
 * is handled by hand so the bar stays in step.
 */
using System;
using MediaDuplicateFinder.Infrastructure;
using MediaDuplicateFinder.Models;
using MediaDuplicateFinder.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MediaDuplicateFinder
{
    public partial class ArchiveWindow : Window
    {
        /// <summary>
        /// Tracked inner viewer of the grid; null until the template has been searched or when no
        /// viewer is found, and replaced when a scroll event reports a viewer that overflows.
        /// </summary>
        private ScrollViewer? _archiveFilesScrollViewer;
        /// <summary>
        /// Set only while SyncArchiveFilesScrollBar writes to the bar, so the bar's ValueChanged
        /// handler does not scroll the viewer with values it was just given.
        /// </summary>
        private bool _syncingArchiveFilesScrollBar;

        public ArchiveWindow()
        {
            InitializeComponent();
            DarkWindow.Enable(this);
            DataContext = new ArchiveViewModel();
            // Passing true also delivers scroll changes that a nested element has already marked
            // handled.
            ArchiveFilesGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(ArchiveFilesGrid_ScrollChanged), true);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ArchiveViewModel viewModel)
            {
                await viewModel.InitializeAsync();
            }

            // Runs at Loaded priority after initialization, so rows built from the loaded data are
            // laid out before the viewer is searched and measured.
            await Dispatcher.InvokeAsync(() =>
            {
                ArchiveFilesGrid.UpdateLayout();
                ConnectArchiveFilesScrollBar();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ArchiveFilesGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred because the grid's template children may not exist yet when its Loaded
            // event fires.
            Dispatcher.BeginInvoke(new Action(ConnectArchiveFilesScrollBar), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void ConnectArchiveFilesScrollBar()
        {
            // The viewer named in the grid template is preferred; otherwise the one with the
            // largest extent is used.
            var scrollViewer = FindVisualChildByName<ScrollViewer>(ArchiveFilesGrid, "DG_ScrollViewer")
                               ?? FindMostScrollableViewer(ArchiveFilesGrid);
            // Handlers move only when a different viewer is found, so repeated calls do not attach
            // the same handler twice.
            if (!ReferenceEquals(_archiveFilesScrollViewer, scrollViewer))
            {
                if (_archiveFilesScrollViewer != null)
                {
                    _archiveFilesScrollViewer.ScrollChanged -= ArchiveFilesScrollViewer_ScrollChanged;
                }

                _archiveFilesScrollViewer = scrollViewer;
                if (_archiveFilesScrollViewer != null)
                {
                    _archiveFilesScrollViewer.ScrollChanged += ArchiveFilesScrollViewer_ScrollChanged;
                }
            }

            if (_archiveFilesScrollViewer == null)
            {
                // With no viewer there is no range to copy, so the bar is shown whenever the grid
                // has any rows.
                ArchiveFilesScrollBar.Visibility = ArchiveFilesGrid.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            SyncArchiveFilesScrollBar();
        }

        private void ArchiveFilesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            SyncArchiveFilesScrollBar();
        }

        private void ArchiveFilesGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only a viewer that actually overflows, by more than 0.001, takes over as the tracked
            // one, so non-scrolling nested viewers do not replace it.
            if (e.OriginalSource is ScrollViewer scrollViewer &&
                (scrollViewer.ScrollableHeight > 0.001 || scrollViewer.ExtentHeight > scrollViewer.ViewportHeight + 0.001))
            {
                _archiveFilesScrollViewer = scrollViewer;
            }

            SyncArchiveFilesScrollBar();
        }

        private void ArchiveFilesGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_archiveFilesScrollViewer == null)
            {
                ConnectArchiveFilesScrollBar();
            }

            if (_archiveFilesScrollViewer == null)
            {
                return;
            }

            // Whole notches, at least one: a Delta of 240 with 120 per line gives 2, and a Delta
            // of 60 still gives 1.
            var systemSteps = Math.Max(1, Math.Abs(e.Delta) / Mouse.MouseWheelDeltaForOneLine);
            var lines = SystemParameters.WheelScrollLines;
            // A negative WheelScrollLines setting means page scrolling, so each notch pages
            // instead of moving lines.
            if (lines < 0)
            {
                for (var i = 0; i < systemSteps; i++)
                {
                    if (e.Delta > 0)
                    {
                        _archiveFilesScrollViewer.PageUp();
                    }
                    else
                    {
                        _archiveFilesScrollViewer.PageDown();
                    }
                }
            }
            else
            {
                // Example: 3 lines per notch and 2 notches give 6 LineUp or LineDown calls; a
                // setting of 0 is raised to 1.
                var totalSteps = Math.Max(1, lines) * systemSteps;
                for (var i = 0; i < totalSteps; i++)
                {
                    if (e.Delta > 0)
                    {
                        _archiveFilesScrollViewer.LineUp();
                    }
                    else
                    {
                        _archiveFilesScrollViewer.LineDown();
                    }
                }
            }

            // Marking the event handled keeps the grid from scrolling the same wheel input a
            // second time.
            e.Handled = true;
            SyncArchiveFilesScrollBar();
        }

        private void SyncArchiveFilesScrollBar()
        {
            if (_archiveFilesScrollViewer == null)
            {
                return;
            }

            // Example: an extent of 1000 and a viewport of 400 give a ScrollableHeight of 600, so
            // the bar runs from 0 to 600 with a LargeChange of 400.
            var maximum = Math.Max(0, _archiveFilesScrollViewer.ScrollableHeight);
            // The 0.001 margin keeps floating-point rounding from counting as overflow.
            var hasOverflow = maximum > 0.001 || _archiveFilesScrollViewer.ExtentHeight > _archiveFilesScrollViewer.ViewportHeight + 0.001;
            _syncingArchiveFilesScrollBar = true;
            try
            {
                ArchiveFilesScrollBar.Maximum = maximum;
                ArchiveFilesScrollBar.LargeChange = Math.Max(1, _archiveFilesScrollViewer.ViewportHeight);
                // Clamped into 0..maximum so the value fits the range that was just set.
                ArchiveFilesScrollBar.Value = Math.Clamp(_archiveFilesScrollViewer.VerticalOffset, 0, maximum);
                ArchiveFilesScrollBar.IsEnabled = hasOverflow;
                ArchiveFilesScrollBar.Visibility = hasOverflow ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                _syncingArchiveFilesScrollBar = false;
            }
        }

        private void ArchiveFilesScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only user-driven bar moves reach the viewer; updates written during a sync are
            // ignored.
            if (_syncingArchiveFilesScrollBar || _archiveFilesScrollViewer == null)
            {
                return;
            }

            _archiveFilesScrollViewer.ScrollToVerticalOffset(e.NewValue);
        }

        /// <summary>
        /// Depth-first search that returns the first element of type T whose Name matches exactly
        /// under ordinal comparison, or null when none does.
        /// </summary>
        private static T? FindVisualChildByName<T>(DependencyObject parent, string name)
            where T : FrameworkElement
        {
            var childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var index = 0; index < childCount; index++)
            {
                var child = VisualTreeHelper.GetChild(parent, index);
                if (child is T typedChild && string.Equals(typedChild.Name, name, StringComparison.Ordinal))
                {
                    return typedChild;
                }

                var nested = FindVisualChildByName<T>(child, name);
                if (nested != null)
                {
                    return nested;
                }
            }

            return default;
        }

        /// <summary>
        /// Walks the whole subtree and keeps the viewer with the largest of ScrollableHeight and
        /// ExtentHeight; on a tie the first one found is kept, and the result is null when the
        /// subtree has no viewer.
        /// </summary>
        private static ScrollViewer? FindMostScrollableViewer(DependencyObject parent)
        {
            ScrollViewer? best = null;
            var bestExtent = double.MinValue;

            void Visit(DependencyObject node)
            {
                var childCount = VisualTreeHelper.GetChildrenCount(node);
                for (var index = 0; index < childCount; index++)
                {
                    var child = VisualTreeHelper.GetChild(node, index);
                    if (child is ScrollViewer viewer)
                    {
                        var extent = Math.Max(viewer.ScrollableHeight, viewer.ExtentHeight);
                        if (extent > bestExtent)
                        {
                            best = viewer;
                            bestExtent = extent;
                        }
                    }

                    Visit(child);
                }
            }

            Visit(parent);
            return best;
        }

        private void PeriodTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only selections that are ArchivePeriodNode items reach the view model; other items
            // are ignored.
            if (DataContext is ArchiveViewModel viewModel && e.NewValue is ArchivePeriodNode node)
            {
                viewModel.SelectPeriod(node);
            }
        }

        private void OpenLargePreview_Click(object sender, RoutedEventArgs e)
        {
            OpenLargePreview();
        }

        private void Preview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only the second click of a double-click opens the preview.
            if (e.ClickCount == 2)
            {
                OpenLargePreview();
            }
        }

        private void FilesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenLargePreview();
        }

        private void OpenLargePreview()
        {
            // With no selected entry nothing opens; otherwise the preview is modal, owned by this
            // window and shares its view model.
            if (DataContext is not ArchiveViewModel viewModel || viewModel.SelectedEntry == null)
            {
                return;
            }

            var previewWindow = new ArchivePreviewWindow(viewModel)
            {
                Owner = this
            };
            previewWindow.ShowDialog();
        }
    }
}
