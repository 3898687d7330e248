/*
 * Sets the given view model as the tab's data context and adds no other behaviour.
 */
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Views.Tabs;

public partial class DuplicatesView : UserControl
{
    public DuplicatesView(DuplicatesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
