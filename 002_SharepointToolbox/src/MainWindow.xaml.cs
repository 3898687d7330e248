/*
 * Builds the main shell window: it binds the shared `MainWindowViewModel`, gives it delegates that
 * open dialogs from the container, and fills each tab with a view resolved from that container.
 * Once loaded, it starts loading profiles through the view model, and it exposes its log panel so
 * startup can attach a logging sink to it.
 */
using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SharepointToolbox.Core.Models;
using SharepointToolbox.ViewModels;
using SharepointToolbox.Views.Dialogs;
using SharepointToolbox.Views.Tabs;
namespace SharepointToolbox;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : System.Windows.Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel, IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        // The view model gets a delegate rather than the container, and each call resolves a new
        // transient dialog.
        viewModel.OpenProfileManagementDialog = () =>
            serviceProvider.GetRequiredService<ProfileManagementDialog>();

        // Falls back to an empty `TenantProfile` when no profile is selected, so the factory
        // always receives one.
        viewModel.OpenGlobalSitePickerDialog = () =>
            serviceProvider.GetRequiredService<Func<TenantProfile, SitePickerDialog>>()(
                viewModel.SelectedProfile ?? new TenantProfile());

        // Each tab view, with its view model, is resolved once, because this window is itself a
        // singleton.
        PermissionsTabItem.Content = serviceProvider.GetRequiredService<PermissionsView>();
        StorageTabItem.Content = serviceProvider.GetRequiredService<StorageView>();
        SearchTabItem.Content = serviceProvider.GetRequiredService<SearchView>();
        DuplicatesTabItem.Content = serviceProvider.GetRequiredService<DuplicatesView>();
        VersionsTabItem.Content = serviceProvider.GetRequiredService<VersionCleanupView>();
        TransferTabItem.Content = serviceProvider.GetRequiredService<TransferView>();
        BulkMembersTabItem.Content = serviceProvider.GetRequiredService<BulkMembersView>();
        BulkSitesTabItem.Content = serviceProvider.GetRequiredService<BulkSitesView>();
        FolderStructureTabItem.Content = serviceProvider.GetRequiredService<FolderStructureView>();
        TemplatesTabItem.Content = serviceProvider.GetRequiredService<TemplatesView>();
        UserAccessAuditTabItem.Content = serviceProvider.GetRequiredService<UserAccessAuditView>();
        SettingsTabItem.Content = serviceProvider.GetRequiredService<SettingsView>();

        Loaded += OnLoaded;
    }

    /// <summary>
    /// `async void` is needed for an event handler. An exception after the await is posted back to
    /// the dispatcher, where `DispatcherUnhandledException` in `App` reports it.
    /// </summary>
    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        await _viewModel.LoadProfilesAsync();
    }

    /// <summary>
    /// Valid once `InitializeComponent` has run; `App.Main` calls it to build the log panel sink.
    /// </summary>
    public System.Windows.Controls.RichTextBox GetLogPanel() => LogPanel;
}
