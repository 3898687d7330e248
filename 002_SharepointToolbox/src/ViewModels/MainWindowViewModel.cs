/*
 * Shell view model that owns the tenant profile list, the selected tenant and the globally
 * selected sites, and broadcasts changes to them to the feature view models. Selecting a profile
 * sends a TenantSwitchedMessage and empties the global site list. Every change to that list
 * refreshes the toolbar label and sends a fresh read-only copy as a GlobalSitesChangedMessage.
 * Dialogs come from factory delegates the view assigns, so the view model never creates windows
 * itself. Progress messages from running features are mirrored into the status bar properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Views.Dialogs;

namespace SharepointToolbox.ViewModels;

public partial class MainWindowViewModel : ObservableRecipient
{
    private readonly ProfileService _profileService;
    private readonly SessionManager _sessionManager;
    private readonly ILogger<MainWindowViewModel> _logger;

    public ObservableCollection<TenantProfile> TenantProfiles { get; } = [];
    public ObservableCollection<SiteInfo> GlobalSelectedSites { get; } = [];

    [ObservableProperty]
    private TenantProfile? _selectedProfile;

    [ObservableProperty]
    private string _connectionStatus = "Not connected";

    [ObservableProperty]
    private string _progressStatus = string.Empty;

    [ObservableProperty]
    private int _progressPercentage;

    /// <summary>
    /// Factories set by the view; while they are null, the matching commands do nothing.
    /// </summary>
    public Func<Window>? OpenProfileManagementDialog { get; set; }
    public Func<Window>? OpenGlobalSitePickerDialog { get; set; }

    /// <summary>
    /// Computed from the collection and raised manually from its CollectionChanged handler, because
    /// it has no backing field of its own.
    /// </summary>
    public string GlobalSitesSelectedLabel =>
        GlobalSelectedSites.Count > 0
            ? string.Format(TranslationSource.Instance["toolbar.globalSites.count"], GlobalSelectedSites.Count)
            : TranslationSource.Instance["toolbar.globalSites.none"];

    public IAsyncRelayCommand ClearSessionCommand { get; }

    public RelayCommand ManageProfilesCommand { get; }
    public RelayCommand OpenGlobalSitePickerCommand { get; }

    public MainWindowViewModel(
        ProfileService profileService,
        SessionManager sessionManager,
        ILogger<MainWindowViewModel> logger)
    {
        _profileService = profileService;
        _sessionManager = sessionManager;
        _logger = logger;
        ClearSessionCommand = new AsyncRelayCommand(ClearSessionAsync, () => SelectedProfile is not null);
        ManageProfilesCommand = new RelayCommand(OpenProfileManagement);
        OpenGlobalSitePickerCommand = new RelayCommand(ExecuteOpenGlobalSitePicker, () => SelectedProfile is not null);
        // Each single Add or Clear broadcasts separately, so replacing the list with 3 sites sends
        // 4 messages: an empty list, then 1, 2 and 3 sites.
        GlobalSelectedSites.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(GlobalSitesSelectedLabel));
            BroadcastGlobalSites();
        };
        // Set last, so the messenger registrations happen after the collection handler is
        // attached.
        IsActive = true;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        Messenger.Register<ProgressUpdatedMessage>(this, (r, m) =>
        {
            var vm = (MainWindowViewModel)r;
            vm.ProgressStatus = m.Value.Message;
            // Uses the same percentage formula as FeatureViewModelBase, so the status bar matches
            // the feature's own progress.
            vm.ProgressPercentage = m.Value.Total > 0
                ? (int)(100.0 * m.Value.Current / m.Value.Total)
                : 0;
        });
    }

    public async Task LoadProfilesAsync()
    {
        try
        {
            var profiles = await _profileService.GetProfilesAsync();
            var selectedName = SelectedProfile?.Name;
            TenantProfiles.Clear();
            foreach (var p in profiles)
                TenantProfiles.Add(p);

            // The selected profile stays selected while it exists; otherwise the first profile is
            // auto-selected. An empty list leaves SelectedProfile as it was.
            if (TenantProfiles.Count > 0)
                SelectedProfile = TenantProfiles.FirstOrDefault(p => p.Name == selectedName) ?? TenantProfiles[0];
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load tenant profiles.");
        }
    }

    private async Task ClearSessionAsync()
    {
        // The command's can-execute check already requires a profile; this check also covers
        // direct calls.
        if (SelectedProfile is null) return;
        try
        {
            await _sessionManager.ClearSessionAsync(SelectedProfile.TenantUrl);
            // Clearing sends an empty site list to every feature.
            GlobalSelectedSites.Clear();
            ConnectionStatus = "Not connected";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear session for {TenantUrl}.", SelectedProfile.TenantUrl);
        }
    }

    private void OpenProfileManagement()
    {
        if (OpenProfileManagementDialog is null) return;
        var dialog = OpenProfileManagementDialog();
        dialog.Owner = Application.Current.MainWindow;
        dialog.ShowDialog();
        // Profiles are reloaded whatever the dialog returned; the call is not awaited, and
        // LoadProfilesAsync logs its own failures.
        _ = LoadProfilesAsync();
    }

    private void ExecuteOpenGlobalSitePicker()
    {
        if (OpenGlobalSitePickerDialog is null) return;
        var dlg = OpenGlobalSitePickerDialog();
        // Sites are replaced only when the dialog is accepted and is a SitePickerDialog;
        // cancelling keeps the current selection.
        if (dlg?.ShowDialog() == true && dlg is SitePickerDialog spd)
        {
            GlobalSelectedSites.Clear();
            foreach (var site in spd.SelectedSites)
                GlobalSelectedSites.Add(site);
        }
    }

    private void BroadcastGlobalSites() =>
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(GlobalSelectedSites.ToList().AsReadOnly()));

    partial void OnSelectedProfileChanged(TenantProfile? value)
    {
        if (value is not null)
            WeakReferenceMessenger.Default.Send(new TenantSwitchedMessage(value));
        ClearSessionCommand.NotifyCanExecuteChanged();
        // Switching tenants drops sites from the previous tenant, and the clear broadcasts that
        // empty list.
        GlobalSelectedSites.Clear();
        OpenGlobalSitePickerCommand.NotifyCanExecuteChanged();
    }
}
