/*
 * Shows a DeletionPlan in a modal dialog and reports the choice through DialogResult: true for
 * Confirm, false for Cancel. When the plan requires visual confirmation, a warning appears and
 * Confirm stays disabled until the checkbox is ticked.
 */
using MediaDuplicateFinder.Infrastructure;
using MediaDuplicateFinder.Models;
using System.Windows;

namespace MediaDuplicateFinder
{
    public partial class DeleteConfirmationWindow : Window
    {
        private readonly DeletionPlan _plan;

        public DeleteConfirmationWindow(DeletionPlan plan)
        {
            _plan = plan;
            InitializeComponent();
            DataContext = plan;
            DarkWindow.Enable(this);
            // The warning and the button's starting state are set once the named controls are
            // loaded.
            Loaded += (_, _) =>
            {
                VisualWarning.Visibility = plan.RequiresVisualConfirmation ? Visibility.Visible : Visibility.Collapsed;
                ConfirmButton.IsEnabled = !plan.RequiresVisualConfirmation;
            };
        }

        private void VisualConfirmCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Re-evaluated on every check or uncheck; a plan without the visual requirement always
            // keeps Confirm enabled.
            ConfirmButton.IsEnabled = !_plan.RequiresVisualConfirmation || VisualConfirmCheckBox.IsChecked == true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
