using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using PnP.Framework;
using Serilog;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;

namespace SharepointToolbox.ViewModels.Tabs;

/// <summary>
/// ViewModel for the File Transfer tab.
/// Builds a transfer job from the form fields and hands it to the transfer service.
/// </summary>
public partial class TransferViewModel : FeatureViewModelBase
{
    private readonly IFileTransferService _transferService;
    private readonly ISessionManager _sessionManager;
    private readonly BulkResultCsvExportService _exportService;
    private readonly IOwnershipElevationService? _ownershipService;
    private readonly SettingsService? _settingsService;
    private readonly ILogger<FeatureViewModelBase> _logger;
    private TenantProfile? _currentProfile;
    private bool _hasLocalSourceSiteOverride;

    /// <summary>
    /// Number of file paths currently registered via the host's setter.
    /// Updated whenever <see cref="SetSelectedFiles"/> replaces the list. Surfaces
    /// as the read-only header text "N file(s) selected for transfer" via
    /// TransferView's FileCountTextBlock TextBlock.Text binding.
    /// </summary>
    public int SelectedFileCount => SelectedFilePaths.Count;

    // ---------------------------------------------------------------
    // Observable properties for form fields
    // ---------------------------------------------------------------

    [ObservableProperty] private string _sourceSiteUrl = string.Empty;
    [ObservableProperty] private string _sourceLibrary = string.Empty;
    [ObservableProperty] private string _sourceFolderPath = string.Empty;
    [ObservableProperty] private string _destSiteUrl = string.Empty;
    [ObservableProperty] private string _destLibrary = string.Empty;
    [ObservableProperty] private string _destFolderPath = string.Empty;
    [ObservableProperty] private TransferMode _transferMode;
    [ObservableProperty] private ConflictPolicy _conflictPolicy;
    [ObservableProperty] private bool _copyFolderContents = true;
    [ObservableProperty] private bool _includeSourceFolder = false;

    /// <summary>
    /// Library-relative paths of the user's source file/folder selection, set externally by the
    /// host. Do NOT mark [ObservableProperty] — list identity is immutable to avoid renderer
    /// rebind cost.
    /// </summary>
    public List<string> SelectedFilePaths { get; } = [];

    [ObservableProperty] private string _resultSummary = string.Empty;
    [ObservableProperty] private bool _hasFailures;

    private BulkOperationSummary<string>? _lastResult;

    public IAsyncRelayCommand ExportFailedCommand { get; }

    /// <summary>
    /// Called on UI thread before the transfer job runs. Return false to cancel.
    /// </summary>
    public Func<string, bool>? ShowConfirmDialog { get; set; }

    /// <summary>
    /// Exposed for TransferView AutomationProperties.Name binding (design contract).
    /// </summary>
    public TenantProfile? CurrentProfile => _currentProfile;

    public TransferViewModel(
        IFileTransferService transferService,
        ISessionManager sessionManager,
        BulkResultCsvExportService exportService,
        ILogger<FeatureViewModelBase> logger,
        IOwnershipElevationService? ownershipService = null,
        SettingsService? settingsService = null)
        : base(logger)
    {
        _transferService = transferService;
        _sessionManager = sessionManager;
        _exportService = exportService;
        _ownershipService = ownershipService;
        _settingsService = settingsService;
        _logger = logger;

        // CanExecute is only checked again when NotifyCanExecuteChanged is called after
        // HasFailures changes.
        ExportFailedCommand = new AsyncRelayCommand(
            ExportFailedAsync,
            () => HasFailures);
    }

    /// <summary>
    /// Default Source Site to the first global site (or clear it when there
    /// is none), unless the user has typed a site of their own.
    /// </summary>
    protected override void OnGlobalSitesChanged(IReadOnlyList<SiteInfo> sites)
    {
        if (_hasLocalSourceSiteOverride) return;
        SourceSiteUrl = sites.Count > 0 ? sites[0].Url : string.Empty;
    }

    /// <summary>
    /// Tracks whether the Source Site was entered by the user. Clearing the field
    /// drops the override and falls back to the first global site.
    /// </summary>
    partial void OnSourceSiteUrlChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            _hasLocalSourceSiteOverride = false;
            if (GlobalSites.Count > 0)
            {
                // Setting the property re-enters this handler with the first global URL, which
                // matches GlobalSites[0], so the override stays false.
                SourceSiteUrl = GlobalSites[0].Url;
                return;
            }
        }
        else if (GlobalSites.Count == 0 || value != GlobalSites[0].Url)
        {
            // A value typed by the user, or any value when there are no global sites, marks a
            // local override that global site changes will not replace.
            _hasLocalSourceSiteOverride = true;
        }
    }

    /// <summary>
    /// Overrides FeatureViewModelBase.RunOperationAsync to implement the two-context
    /// transfer orchestration: source context from ISessionManager (shared),
    /// destination context from ISessionManager (shared via CSOM-direct pattern).
    /// </summary>
    protected override async Task RunOperationAsync(
        CancellationToken ct,
        IProgress<OperationProgress> progress)
    {
        var translationSource = TranslationSource.Instance;
        // Null until the first tenant switch sets it.
        if (_currentProfile is null)
            throw new InvalidOperationException(translationSource["err.no_tenant"]);

        if (string.IsNullOrWhiteSpace(SourceSiteUrl) || string.IsNullOrWhiteSpace(SourceLibrary))
            throw new InvalidOperationException(translationSource["err.transfer_source_required"]);

        if (string.IsNullOrWhiteSpace(DestSiteUrl) || string.IsNullOrWhiteSpace(DestLibrary))
            throw new InvalidOperationException(translationSource["err.transfer_dest_required"]);

        // Ask the user to confirm the transfer before anything is changed
        var confirmed = ShowConfirmDialog is null
            || ShowConfirmDialog(
                $"{TransferMode} files from {SourceLibrary} to {DestLibrary} ({ConflictPolicy} on conflict)");
        // A declined confirmation returns without touching the previous result or summary.
        if (!confirmed) return;

        var job = new TransferJob
        {
            SourceSiteUrl = SourceSiteUrl,
            SourceLibrary = SourceLibrary,
            SourceFolderPath = SourceFolderPath,
            DestinationSiteUrl = DestSiteUrl,
            DestinationLibrary = DestLibrary,
            DestinationFolderPath = DestFolderPath,
            Mode = TransferMode,
            ConflictPolicy = ConflictPolicy,
            SelectedFilePaths = SelectedFilePaths.ToList(),
            IncludeSourceFolder = IncludeSourceFolder,
            CopyFolderContents = CopyFolderContents
        };

        // Build TenantProfile for source context (URL-overridden copy)
        var srcProfile = new TenantProfile
        {
            Name = _currentProfile.Name,
            TenantUrl = SourceSiteUrl,
            ClientId = _currentProfile.ClientId
        };

        // Build TenantProfile for destination context
        var dstProfile = new TenantProfile
        {
            Name = _currentProfile.Name,
            TenantUrl = DestSiteUrl,
            ClientId = _currentProfile.ClientId
        };

        var srcCtx = await _sessionManager.GetOrCreateContextAsync(srcProfile, ct);
        var dstCtx = await _sessionManager.GetOrCreateContextAsync(dstProfile, ct);

        // Read before the try because a catch filter cannot await. With no settings service this
        // is always false, so access denied is never retried.
        var autoOwnership = await IsAutoTakeOwnershipEnabled();
        try
        {
            _lastResult = await _transferService.TransferAsync(srcCtx, dstCtx, job, progress, ct);
        }
        catch (Microsoft.SharePoint.Client.ServerUnauthorizedAccessException ex)
            when (_ownershipService is not null && autoOwnership)
        {
            _logger.LogWarning(ex,
                "Transfer hit access denied — auto-elevating on source and destination.");

            // The tenant URL is preferred for finding the admin host; the source site URL is used
            // only when the profile has no tenant URL. Either way it must be an absolute URL, or
            // DeriveAdminUrl throws.
            var adminUrl = DeriveAdminUrl(_currentProfile.TenantUrl ?? SourceSiteUrl);
            var adminProfile = new TenantProfile
            {
                Name = _currentProfile.Name,
                TenantUrl = adminUrl,
                ClientId = _currentProfile.ClientId
            };
            var adminCtx = await _sessionManager.GetOrCreateContextAsync(adminProfile, ct);
            // Both sites are raised before the retry because the transfer needs access at both
            // ends. The retry runs once; a second access denied inside this block is not caught
            // here.
            await _ownershipService.ElevateAsync(adminCtx, SourceSiteUrl, string.Empty, ct);
            await _ownershipService.ElevateAsync(adminCtx, DestSiteUrl, string.Empty, ct);

            // Source and destination contexts are keyed on site URL — fresh
            // pulls after elevation reflect the new site-collection admin set.
            srcCtx = await _sessionManager.GetOrCreateContextAsync(srcProfile, ct);
            dstCtx = await _sessionManager.GetOrCreateContextAsync(dstProfile, ct);

            // The whole job runs again from the start with the same settings and conflict policy.
            _lastResult = await _transferService.TransferAsync(srcCtx, dstCtx, job, progress, ct);
        }

        // The result properties and the command state feed bindings, so they are set on the UI
        // thread. Both paths above either set _lastResult or throw, so it is not null here.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            HasFailures = _lastResult.HasFailures;
            // The export command's CanExecute reads HasFailures, so this must follow the
            // assignment.
            ExportFailedCommand.NotifyCanExecuteChanged();

            if (_lastResult.HasFailures)
            {
                ResultSummary = string.Format(
                    TranslationSource.Instance["bulk.result.success"],
                    _lastResult.SuccessCount, _lastResult.FailedCount);
            }
            else
            {
                ResultSummary = string.Format(
                    TranslationSource.Instance["bulk.result.allsuccess"],
                    _lastResult.TotalCount);
            }
        });
    }

    private async Task ExportFailedAsync()
    {
        // Reached with nothing to export only if the command runs while CanExecute is false.
        if (_lastResult is null || !_lastResult.HasFailures) return;

        var dlg = new SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv",
            FileName = "transfer_failed_items.csv"
        };

        if (dlg.ShowDialog() == true)
        {
            await _exportService.WriteFailedItemsCsvAsync(
                _lastResult.FailedItems.ToList(),
                dlg.FileName,
                CancellationToken.None);

            Log.Information("Exported failed transfer items to {Path}", dlg.FileName);
        }
    }

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        _currentProfile = profile;
        _hasLocalSourceSiteOverride = false;
        // Clearing re-enters OnSourceSiteUrlChanged, which refills the first global site if one
        // exists, so the source may not end up empty.
        SourceSiteUrl = string.Empty;
        SourceLibrary = string.Empty;
        SourceFolderPath = string.Empty;
        DestSiteUrl = string.Empty;
        DestLibrary = string.Empty;
        DestFolderPath = string.Empty;
        ResultSummary = string.Empty;
        HasFailures = false;
        SelectedFilePaths.Clear();
        // Notify the header binding that the count just dropped to 0 so the read-only
        // "N file(s) selected for transfer" TextBlock re-renders. Without this explicit
        // notify, a non-zero prior count would persist after the clear.
        OnPropertyChanged(nameof(SelectedFileCount));
        // Cleared so an export cannot write the previous tenant's failed items.
        _lastResult = null;
    }

    /// <summary>
    /// Provide selected file identifiers from the host's selection.
    /// Values are library-relative paths; the list is replaced as a whole.
    /// </summary>
    public void SetSelectedFiles(IEnumerable<string> libraryRelativePaths)
    {
        SelectedFilePaths.Clear();
        // The same list instance is reused. Only SelectedFileCount is announced, because the list
        // itself raises no change events.
        SelectedFilePaths.AddRange(libraryRelativePaths);
        // Surface a "N file(s) selected for transfer" header line that reflects
        // the current selection; the view binds to SelectedFileCount.
        OnPropertyChanged(nameof(SelectedFileCount));
    }

    private async Task<bool> IsAutoTakeOwnershipEnabled()
    {
        if (_settingsService is null) return false;
        var settings = await _settingsService.GetSettingsAsync();
        return settings.AutoTakeOwnership;
    }

    /// <summary>
    /// Derive the SPO admin URL from a site-collection URL.
    /// Example: <c>https://contoso.sharepoint.com</c> →
    /// <c>https://contoso-admin.sharepoint.com</c>.
    /// Idempotent if the URL is already an admin host.
    /// </summary>
    internal static string DeriveAdminUrl(string tenantUrl)
    {
        var uri = new Uri(tenantUrl.TrimEnd('/'));
        var host = uri.Host;
        if (host.Contains("-admin.sharepoint.com", StringComparison.OrdinalIgnoreCase))
            return tenantUrl;
        // A host without ".sharepoint.com" is left as it is, and only scheme plus host are
        // returned.
        var adminHost = host.Replace(
            ".sharepoint.com", "-admin.sharepoint.com", StringComparison.OrdinalIgnoreCase);
        return $"{uri.Scheme}://{adminHost}";
    }
}
