using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Tests.Integration;

/// <summary>
/// The start joins the program through App.RegisterServices: every registration must resolve, as
/// the host checks on build in Development.
/// </summary>
public class AppServicesTests
{
    [Fact]
    [Trait("Category", "WindowsOnly")] // App, MainWindow and the views are WPF types
    public void RegisterServices_ResolvesMainWindowViewModelAndEveryTab()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        App.RegisterServices(new HostBuilderContext(new Dictionary<object, object>()), services);
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        foreach (var type in new[]
        {
            typeof(MainWindowViewModel), typeof(PermissionsViewModel), typeof(StorageViewModel),
            typeof(SearchViewModel), typeof(DuplicatesViewModel), typeof(VersionCleanupViewModel),
            typeof(TransferViewModel), typeof(BulkMembersViewModel), typeof(BulkSitesViewModel),
            typeof(FolderStructureViewModel), typeof(TemplatesViewModel), typeof(UserAccessAuditViewModel),
            typeof(SettingsViewModel), typeof(ProfileManagementViewModel),
        })
            Assert.IsAssignableFrom(type, provider.GetRequiredService(type));
    }
}
