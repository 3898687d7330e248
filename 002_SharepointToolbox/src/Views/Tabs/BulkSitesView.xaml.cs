/*
 * Sets the view model as the data context and gives it a confirmation callback that blocks on a
 * modal dialog and returns the user's answer.
 */
using System.Windows;
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;
using SharepointToolbox.Views.Dialogs;

namespace SharepointToolbox.Views.Tabs;

public partial class BulkSitesView : UserControl
{
    public BulkSitesView(BulkSitesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.ShowConfirmDialog = message =>
        {
            var dialog = new ConfirmBulkOperationDialog(message)
            {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog blocks until the dialog closes, so IsConfirmed is read only after the
            // user has chosen.
            dialog.ShowDialog();
            return dialog.IsConfirmed;
        };
    }
}
