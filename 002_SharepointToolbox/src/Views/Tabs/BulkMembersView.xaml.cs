/*
 * Binds the tab to its view model and hands the model a confirmation callback, which opens a modal
 * dialog and returns whether the user confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;
using SharepointToolbox.Views.Dialogs;

namespace SharepointToolbox.Views.Tabs;

public partial class BulkMembersView : UserControl
{
    public BulkMembersView(BulkMembersViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.ShowConfirmDialog = message =>
        {
            // Owner is looked up when the callback runs, not when the view is built, so the dialog
            // attaches to the window that hosts the tab at that moment.
            var dialog = new ConfirmBulkOperationDialog(message)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
            return dialog.IsConfirmed;
        };
    }
}
