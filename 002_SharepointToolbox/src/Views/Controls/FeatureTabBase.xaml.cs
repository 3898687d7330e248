using System.Windows.Controls;

namespace SharepointToolbox.Views.Controls;

/// <summary>
/// Base UserControl for feature tab views.
/// </summary>
public partial class FeatureTabBase : UserControl
{
    public FeatureTabBase()
    {
        // Loads the layout from FeatureTabBase.xaml, which currently declares no content.
        InitializeComponent();
    }
}
