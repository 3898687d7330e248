/*
 * Runs the duplicates scan on each site selected in the toolbar and exports the groups it finds to
 * CSV or HTML. RunOperationAsync builds one DuplicateScanOptions from the bound properties, gets a
 * context per site from the session manager, and gathers the groups IDuplicatesService returns
 * before replacing Results in one step. The Results setter re-evaluates both export commands,
 * which stay enabled only while Results is non-empty. A tenant switch stores the new profile and
 * empties Results.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;

namespace SharepointToolbox.ViewModels.Tabs;

public partial class DuplicatesViewModel : FeatureViewModelBase
{
    private readonly IDuplicatesService _duplicatesService;
    private readonly ISessionManager _sessionManager;
    private readonly DuplicatesHtmlExportService _htmlExportService;
    private readonly DuplicatesCsvExportService _csvExportService;
    private readonly IBrandingService _brandingService;
    private readonly ILogger<FeatureViewModelBase> _logger;
    /// <summary>
    /// Set only in OnTenantSwitched; while it is null, RunOperationAsync stops with a status
    /// message.
    /// </summary>
    private TenantProfile? _currentProfile;

    private ObservableCollection<DuplicateGroup> _results = new();

    public ObservableCollection<DuplicateGroup> Results
    {
        get => _results;
        // Only a run and a tenant switch replace the collection, and each replacement goes through
        // here so the commands follow it.
        private set
        {
            _results = value;
            OnPropertyChanged(nameof(Results));
            // CanExport reads Results.Count, so the export commands are re-evaluated here.
            ExportCsvCommand.NotifyCanExecuteChanged();
            ExportHtmlCommand.NotifyCanExecuteChanged();
        }
    }

    public IAsyncRelayCommand ExportCsvCommand { get; }
    public IAsyncRelayCommand ExportHtmlCommand { get; }

    // Scan parameters -- bound to the options panel; off means files mode.
    [ObservableProperty]
    private bool _folderMode = false;

    [ObservableProperty]
    private bool _matchSize = true;

    [ObservableProperty]
    private bool _matchCreated = false;

    [ObservableProperty]
    private bool _matchModified = false;

    [ObservableProperty]
    private bool _matchSubfolderCount = false;

    [ObservableProperty]
    private bool _matchFileCount = false;

    [ObservableProperty]
    private bool _includeSubsites = false;

    // Leave empty to scan every document library.
    [ObservableProperty]
    private string _library = string.Empty;

    [ObservableProperty]
    private int _splitModeIndex;

    [ObservableProperty]
    private int _htmlLayoutIndex;

    public DuplicatesViewModel(
        IDuplicatesService duplicatesService,
        ISessionManager sessionManager,
        DuplicatesHtmlExportService htmlExportService,
        DuplicatesCsvExportService csvExportService,
        IBrandingService brandingService,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _duplicatesService = duplicatesService;
        _sessionManager = sessionManager;
        _htmlExportService = htmlExportService;
        _csvExportService = csvExportService;
        _brandingService = brandingService;
        _logger = logger;

        // Both commands share CanExport, so they are enabled and disabled together.
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, CanExport);
        ExportHtmlCommand = new AsyncRelayCommand(ExportHtmlAsync, CanExport);
    }

    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        // No tenant switch has happened yet, so there is no ClientId for the per-site profiles
        // below.
        if (_currentProfile is null)
        {
            StatusMessage = TranslationSource.Instance["err.no_tenant_connected"];
            return;
        }

        // Iterate over the sites selected in the toolbar.
        var targetUrls = GlobalSites
            .Select(s => s.Url)
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .ToList();

        if (targetUrls.Count == 0)
        {
            StatusMessage = TranslationSource.Instance["err.no_sites_selected"];
            return;
        }

        // A blank Library becomes null so the service scans every library; any other value is
        // trimmed. FolderMode picks "Folders" or "Files".
        var options = new DuplicateScanOptions(
            Mode: FolderMode ? "Folders" : "Files",
            MatchSize: MatchSize,
            MatchCreated: MatchCreated,
            MatchModified: MatchModified,
            MatchSubfolderCount: MatchSubfolderCount,
            MatchFileCount: MatchFileCount,
            IncludeSubsites: IncludeSubsites,
            Library: string.IsNullOrWhiteSpace(Library) ? null : Library.Trim());

        var allGroups = new List<DuplicateGroup>();

        // Sites are scanned one after another; an exception from any site ends the run before
        // Results is replaced, so groups already found are dropped.
        foreach (var url in targetUrls)
        {
            // Each site gets its own profile whose TenantUrl is that site, as on the Search tab.
            var perSiteProfile = new TenantProfile
            {
                TenantUrl = url.TrimEnd('/'),
                ClientId = _currentProfile.ClientId,
                Name = _currentProfile.Name,
            };
            ClientContext ctx = await _sessionManager.GetOrCreateContextAsync(perSiteProfile, ct);

            allGroups.AddRange(await _duplicatesService.ScanDuplicatesAsync(ctx, options, progress, ct));
        }

        // Results is replaced on the UI thread; with no running Application, directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            // Assigning through the setter raises PropertyChanged and the command refresh on the
            // dispatcher's thread.
            await dispatcher.InvokeAsync(
                () => Results = new ObservableCollection<DuplicateGroup>(allGroups));
        }
        else
        {
            Results = new ObservableCollection<DuplicateGroup>(allGroups);
        }
    }

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        _currentProfile = profile;
        // Groups from the previous tenant are dropped, which also disables both exports.
        Results = new ObservableCollection<DuplicateGroup>();
    }

    private bool CanExport() => Results.Count > 0;

    private async Task ExportCsvAsync()
    {
        // Guards a direct call; through the command, CanExport already blocks an empty Results.
        if (Results.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export duplicates to CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            FileName = "duplicates"
        };

        // ShowDialog returns false or null when the dialog is cancelled, and only true goes on to
        // write the file.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The export uses CancellationToken.None, and a failure shows in StatusMessage and the
            // log instead of escaping the command.
            await _csvExportService.WriteAsync(Results, dialog.FileName, CurrentSplit, CancellationToken.None);
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
            _logger.LogError(ex, "CSV export failed.");
        }
    }

    private async Task ExportHtmlAsync()
    {
        if (Results.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export duplicates to HTML",
            Filter = "HTML files (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = "html",
            FileName = "duplicates"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            LogoData? msp = await _brandingService.GetMspLogoAsync();
            // The MSP logo is fetched anew for each export, and the client logo comes from the
            // current profile.
            var branding = new ReportBranding(msp, _currentProfile?.ClientLogo);
            await _htmlExportService.WriteAsync(
                Results, dialog.FileName, CurrentSplit, CurrentLayout, CancellationToken.None, branding);
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
            _logger.LogError(ex, "HTML export failed.");
        }
    }

    /// <summary>
    /// SplitModeIndex 1 selects BySite; every other index falls back to Single.
    /// </summary>
    private ReportSplitMode CurrentSplit =>
        SplitModeIndex == 1 ? ReportSplitMode.BySite : ReportSplitMode.Single;

    /// <summary>
    /// HtmlLayoutIndex 1 selects SingleTabbed; every other index gives SeparateFiles.
    /// </summary>
    private HtmlSplitLayout CurrentLayout =>
        HtmlLayoutIndex == 1 ? HtmlSplitLayout.SingleTabbed : HtmlSplitLayout.SeparateFiles;

    private static void OpenFile(string filePath)
    {
        try
        {
            // UseShellExecute hands the path to the shell so the file opens in its associated
            // program; any failure here is swallowed, because the file is already written.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch
        {
            // Best effort -- the export already succeeded.
        }
    }
}
