/*
 * Hosts the version cleanup tab and fills in the view model's dialog delegates, so the view model
 * can ask for library choices and confirmations without using WPF itself. The library picker opens
 * a session for the chosen site using the current profile's client id and name.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Tabs;
using SharepointToolbox.Views.Dialogs;

namespace SharepointToolbox.Views.Tabs;

public partial class VersionCleanupView : UserControl
{
    private readonly VersionCleanupViewModel _viewModel;
    private readonly ISessionManager _sessionManager;
    private readonly IVersionCleanupService _versionService;

    public VersionCleanupView(
        VersionCleanupViewModel viewModel,
        ISessionManager sessionManager,
        IVersionCleanupService versionService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _sessionManager = sessionManager;
        _versionService = versionService;
        DataContext = viewModel;

        // Wire dialog-opening delegates (views own dialog management).
        viewModel.PickLibrariesAsync = async (siteUrl, preselected) =>
        {
            // Without a current profile there is no client id to connect with, so the picker is
            // skipped and null is returned, just as for a cancelled dialog.
            if (viewModel.CurrentProfile is null) return null;
            var profile = new TenantProfile
            {
                TenantUrl = siteUrl,
                ClientId = viewModel.CurrentProfile.ClientId,
                Name = viewModel.CurrentProfile.Name,
            };
            var ctx = await _sessionManager.GetOrCreateContextAsync(profile, CancellationToken.None);
            var dialog = new LibraryPickerDialog(ctx, _versionService, preselected)
            {
                Owner = Window.GetWindow(this),
            };
            // Titles come back only when the user accepts the dialog; closing or cancelling gives
            // null.
            return dialog.ShowDialog() == true ? dialog.SelectedLibraryTitles : null;
        };

        // Returns true only when OK is pressed.
        viewModel.ConfirmAction = message =>
            MessageBox.Show(Window.GetWindow(this), message, TranslationSource.Instance["versions.tab"],
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
    }
}
