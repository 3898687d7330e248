/*
 * Binds the tab to its view model and supplies a confirmation callback, which the model calls with
 * a message to get a true or false answer from a modal dialog.
 */
using System.Windows;
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;
using SharepointToolbox.Views.Dialogs;

namespace SharepointToolbox.Views.Tabs;

public partial class FolderStructureView : UserControl
{
    public FolderStructureView(FolderStructureViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.ShowConfirmDialog = message =>
        {
            var dialog = new ConfirmBulkOperationDialog(message)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
            // The result comes from the dialog's IsConfirmed, not from ShowDialog's return value.
            return dialog.IsConfirmed;
        };
    }
}
