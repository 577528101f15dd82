/*
 * Shows an archive preview bound to the given view model and maps the Left, Right and Delete keys
 * to its previous, next and delete-selected commands.
 */
using System.Windows;
using System.Windows.Input;
using MediaDuplicateFinder.Infrastructure;
using MediaDuplicateFinder.ViewModels;

namespace MediaDuplicateFinder;

public partial class ArchivePreviewWindow : Window
{
    private readonly ArchiveViewModel _viewModel;

    public ArchivePreviewWindow(ArchiveViewModel viewModel)
    {
        InitializeComponent();
        DarkWindow.Enable(this);
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    /// <summary>
    /// PreviewKeyDown tunnels, so keys arrive here before the focused child. A key is marked
    /// handled only when its command can execute; otherwise it reaches the child as usual.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Left && _viewModel.PreviousCommand.CanExecute(null))
        {
            _viewModel.PreviousCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Right && _viewModel.NextCommand.CanExecute(null))
        {
            _viewModel.NextCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && _viewModel.DeleteSelectedCommand.CanExecute(null))
        {
            _viewModel.DeleteSelectedCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
