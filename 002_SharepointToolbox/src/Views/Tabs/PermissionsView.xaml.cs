/*
 * Builds the permissions tab view and binds a PermissionsViewModel, resolved from the service
 * container, as its DataContext.
 */
using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Views.Tabs;

public partial class PermissionsView : UserControl
{
    // Constructor resolves the VM from DI directly.
    public PermissionsView(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        // Throws if PermissionsViewModel is not registered in the container.
        DataContext = serviceProvider.GetRequiredService<PermissionsViewModel>();
    }
}
