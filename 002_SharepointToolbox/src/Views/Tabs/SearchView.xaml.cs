/*
 * Sets the supplied view model as this tab's binding source and does nothing else.
 */
using System.Windows.Controls;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Views.Tabs;

public partial class SearchView : UserControl
{
    public SearchView(SearchViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
