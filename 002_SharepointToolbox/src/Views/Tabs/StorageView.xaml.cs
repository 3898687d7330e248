/*
 * Binds an injected StorageViewModel to the storage tab and sets the tooltip on its pie chart.
 */
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Views.Tabs;

public partial class StorageView : UserControl
{
    public StorageView(StorageViewModel viewModel)
    {
        // This creates StoragePieChart, so it must run before the tooltip assignment.
        InitializeComponent();
        DataContext = viewModel;

        // Assign tooltip once.
        StoragePieChart.Tooltip = new SingleSliceTooltip();
    }
}
