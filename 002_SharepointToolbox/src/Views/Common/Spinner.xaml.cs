/*
 * Code-behind for a busy-indicator control that only loads its markup.
 */
using System.Windows.Controls;

namespace SharepointToolbox.Views.Common;

public partial class Spinner : UserControl
{
    public Spinner()
    {
        InitializeComponent();
    }
}
