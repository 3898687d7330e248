/*
 * Lets the user pick a transfer source and destination, each by choosing a site and then a library
 * folder, and writes the choices into the view model. Each browse handler takes one site from the
 * site picker, opens a connection to that site through the session manager, and shows a folder
 * browser on it. The source browser can also return chosen files, and the destination browser can
 * create folders. The view model also gets a confirmation callback and receives its conflict
 * policy from a combo box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Tabs;
using SharepointToolbox.Views.Dialogs;

namespace SharepointToolbox.Views.Tabs;

public partial class TransferView : UserControl
{
    /// <summary>
    /// Kept in a field, besides DataContext, because the click and selection handlers below need
    /// it.
    /// </summary>
    private readonly TransferViewModel _viewModel;
    private readonly ISessionManager _sessionManager;
    private readonly Func<TenantProfile, SitePickerDialog> _sitePickerFactory;

    public TransferView(
        TransferViewModel viewModel,
        ISessionManager sessionManager,
        Func<TenantProfile, SitePickerDialog> sitePickerFactory)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _sessionManager = sessionManager;
        _sitePickerFactory = sitePickerFactory;
        DataContext = viewModel;
        viewModel.ShowConfirmDialog = message =>
        {
            var dialog = new ConfirmBulkOperationDialog(message)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
            return dialog.IsConfirmed;
        };
    }

    /// <summary>
    /// async void handler; a failed context creation (sign-in cancelled, network) is shown in the
    /// tab's status line, as a failed run is.
    /// </summary>
    private async void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        // Without a current profile there is no client ID to sign in with, so the click does
        // nothing.
        if (_viewModel.CurrentProfile == null) return;

        var sitePicker = _sitePickerFactory(_viewModel.CurrentProfile);
        sitePicker.Owner = Window.GetWindow(this);
        if (sitePicker.ShowDialog() != true) return;

        // Only the first site is used, even if the picker returned several.
        var selectedSite = System.Linq.Enumerable.FirstOrDefault(sitePicker.SelectedSites);
        if (selectedSite == null) return;

        // Set before connecting, so the URL stays set even if the connection below fails.
        _viewModel.SourceSiteUrl = selectedSite.Url;

        // A copy of the current profile that points at the picked site, so the context targets
        // that site rather than the profile's own tenant URL.
        var navProfile = new TenantProfile
        {
            Name = _viewModel.CurrentProfile.Name,
            TenantUrl = selectedSite.Url,
            ClientId = _viewModel.CurrentProfile.ClientId
        };
        Microsoft.SharePoint.Client.ClientContext ctx;
        try
        {
            ctx = await _sessionManager.GetOrCreateContextAsync(navProfile);
        }
        catch (Exception ex)
        {
            // The translated generic error text comes first, followed by the exception message.
            _viewModel.StatusMessage = $"{TranslationSource.Instance["err.generic"]} {ex.Message}";
            return;
        }
        // Source browsing also yields the chosen files.
        var browser = new FolderBrowserDialog(ctx, allowFileSelection: true)
        {
            Owner = Window.GetWindow(this)
        };

        // The view model changes only if the browser is confirmed; on cancel the earlier library
        // and folder stay.
        if (browser.ShowDialog() == true)
        {
            _viewModel.SourceLibrary = browser.SelectedLibrary;
            _viewModel.SourceFolderPath = browser.SelectedFolderPath;
            _viewModel.SetSelectedFiles(browser.SelectedFilePaths);
        }
    }

    private async void BrowseDest_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as the source button, but it writes the destination properties and selects no
        // files.
        if (_viewModel.CurrentProfile == null) return;

        var sitePicker = _sitePickerFactory(_viewModel.CurrentProfile);
        sitePicker.Owner = Window.GetWindow(this);
        if (sitePicker.ShowDialog() != true) return;

        var selectedSite = System.Linq.Enumerable.FirstOrDefault(sitePicker.SelectedSites);
        if (selectedSite == null) return;

        // Like the source URL, this is assigned before the connection attempt and survives its
        // failure.
        _viewModel.DestSiteUrl = selectedSite.Url;

        var navProfile = new TenantProfile
        {
            Name = _viewModel.CurrentProfile.Name,
            TenantUrl = selectedSite.Url,
            ClientId = _viewModel.CurrentProfile.ClientId
        };
        Microsoft.SharePoint.Client.ClientContext ctx;
        try
        {
            ctx = await _sessionManager.GetOrCreateContextAsync(navProfile);
        }
        catch (Exception ex)
        {
            _viewModel.StatusMessage = $"{TranslationSource.Instance["err.generic"]} {ex.Message}";
            return;
        }
        // The destination lists folders only, and a new folder can be made there.
        var browser = new FolderBrowserDialog(ctx, allowFolderCreation: true)
        {
            Owner = Window.GetWindow(this)
        };

        if (browser.ShowDialog() == true)
        {
            _viewModel.DestLibrary = browser.SelectedLibrary;
            _viewModel.DestFolderPath = browser.SelectedFolderPath;
        }
    }

    private void ConflictCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _viewModel is still null while InitializeComponent runs, when the combo's initial
        // selection can already raise this event. SelectedIndex is -1 when nothing is selected.
        if (_viewModel != null && ConflictCombo.SelectedIndex >= 0)
            _viewModel.ConflictPolicy = (ConflictPolicy)ConflictCombo.SelectedIndex;
    }
}
