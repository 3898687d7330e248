/*
 * Binds the settings tab to its view model and asks the model to load its data when the control
 * loads.
 */
using System.Windows;
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Views.Tabs;

public partial class SettingsView : UserControl
{
    public SettingsView(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Loaded can fire again whenever the control re-enters the visual tree, so the load may
        // run more than once.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
