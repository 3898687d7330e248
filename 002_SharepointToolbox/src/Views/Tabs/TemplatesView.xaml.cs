/*
 * Binds the templates tab, gives the view model a rename prompt that returns the new name or null,
 * and starts a refresh when the view is built.
 */
using System.Windows;
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Views.Tabs;

public partial class TemplatesView : UserControl
{
    public TemplatesView(TemplatesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.RenameDialogFactory = currentName =>
        {
            var dialog = new RenameInputDialog(currentName)
            {
                Owner = Window.GetWindow(this)
            };
            // Null means the prompt was cancelled: ShowDialog returns false or null unless OK or
            // Enter set a true result.
            return dialog.ShowDialog() == true ? dialog.InputText : null;
        };

        // Not awaited, so the constructor returns while the refresh is still running.
        _ = viewModel.RefreshCommand.ExecuteAsync(null);
    }
}
