/*
 * Runs a file search across every site selected in the toolbar for the connected tenant, merges
 * the hits into one bindable collection, and exports that collection to CSV or HTML.
 * RunOperationAsync builds a per-site profile from the current tenant, gets a client context for
 * it, turns the filter-panel properties into search options and appends each site's results in
 * order. The current profile must be set, through OnTenantSwitched or SetCurrentProfile, before a
 * run does anything. Replacing Results re-evaluates both export commands, which stay disabled
 * while the collection is empty.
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

public partial class SearchViewModel : FeatureViewModelBase
{
    private readonly ISearchService _searchService;
    private readonly ISessionManager _sessionManager;
    private readonly SearchCsvExportService _csvExportService;
    private readonly SearchHtmlExportService _htmlExportService;
    private readonly IBrandingService _brandingService;
    private readonly ILogger<FeatureViewModelBase> _logger;
    /// <summary>
    /// Set only by OnTenantSwitched or SetCurrentProfile; while it is null a run stops with an
    /// error message, and HTML export gets no client logo.
    /// </summary>
    private TenantProfile? _currentProfile;

    private ObservableCollection<SearchResult> _results = new();

    public ObservableCollection<SearchResult> Results
    {
        get => _results;
        // The collection is replaced, not edited, so this setter is where bindings and the export
        // commands' enabled state get refreshed; adding items to the existing collection would not
        // re-run CanExport.
        private set
        {
            _results = value;
            OnPropertyChanged(nameof(Results));
            ExportCsvCommand.NotifyCanExecuteChanged();
            ExportHtmlCommand.NotifyCanExecuteChanged();
        }
    }

    public IAsyncRelayCommand ExportCsvCommand { get; }
    public IAsyncRelayCommand ExportHtmlCommand { get; }

    public TenantProfile? CurrentProfile => _currentProfile;

    // Query parameters -- bound to filter panel controls
    [ObservableProperty]
    private string _extensions = string.Empty;

    [ObservableProperty]
    private string _regex = string.Empty;

    [ObservableProperty]
    private bool _useCreatedAfter = false;

    [ObservableProperty]
    private DateTime _createdAfter = DateTime.Today.AddMonths(-1);

    [ObservableProperty]
    private bool _useCreatedBefore = false;

    [ObservableProperty]
    private DateTime _createdBefore = DateTime.Today;

    [ObservableProperty]
    private bool _useModifiedAfter = false;

    [ObservableProperty]
    private DateTime _modifiedAfter = DateTime.Today.AddMonths(-1);

    [ObservableProperty]
    private bool _useModifiedBefore = false;

    [ObservableProperty]
    private DateTime _modifiedBefore = DateTime.Today;

    [ObservableProperty]
    private string _createdBy = string.Empty;

    [ObservableProperty]
    private string _modifiedBy = string.Empty;

    // Leave empty to search every document library.
    [ObservableProperty]
    private string _library = string.Empty;

    /// <summary>
    /// Clamped to 1..50000 at run time, so 0 becomes 1 and 60000 becomes 50000; the cap applies to
    /// each site separately, so three sites can return up to three times the limit.
    /// </summary>
    [ObservableProperty]
    private int _maxResults = 5000;

    public SearchViewModel(
        ISearchService searchService,
        ISessionManager sessionManager,
        SearchCsvExportService csvExportService,
        SearchHtmlExportService htmlExportService,
        IBrandingService brandingService,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _searchService = searchService;
        _sessionManager = sessionManager;
        _csvExportService = csvExportService;
        _htmlExportService = htmlExportService;
        _brandingService = brandingService;
        _logger = logger;

        // The commands must exist before any assignment to Results, because the setter calls
        // NotifyCanExecuteChanged on them; the field initialiser writes _results directly and so
        // avoids that.
        ExportCsvCommand = new AsyncRelayCommand(
            ExportCsvAsync,
            CanExport);

        ExportHtmlCommand = new AsyncRelayCommand(
            ExportHtmlAsync,
            CanExport);
    }

    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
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

        var allItems = new List<SearchResult>();

        foreach (var url in targetUrls)
        {
            // Each site gets its own profile with the site URL as TenantUrl, keeping the tenant's
            // ClientId and Name, so the session manager holds a separate context per site; a URL
            // ending in "/sites/a/" becomes one ending in "/sites/a".
            var perSiteProfile = new TenantProfile
            {
                TenantUrl = url.TrimEnd('/'),
                ClientId = _currentProfile.ClientId,
                Name = _currentProfile.Name,
            };
            ClientContext ctx = await _sessionManager.GetOrCreateContextAsync(perSiteProfile, ct);

            // Blank text filters and disabled date filters all become null, so the search service
            // gets null for every filter left unset; the options are rebuilt per site because
            // SiteUrl differs.
            var options = new SearchOptions(
                Extensions: ParseExtensions(Extensions),
                Regex: string.IsNullOrWhiteSpace(Regex) ? null : Regex,
                CreatedAfter: UseCreatedAfter ? CreatedAfter : null,
                CreatedBefore: UseCreatedBefore ? CreatedBefore : null,
                ModifiedAfter: UseModifiedAfter ? ModifiedAfter : null,
                ModifiedBefore: UseModifiedBefore ? ModifiedBefore : null,
                CreatedBy: string.IsNullOrWhiteSpace(CreatedBy) ? null : CreatedBy,
                ModifiedBy: string.IsNullOrWhiteSpace(ModifiedBy) ? null : ModifiedBy,
                Library: string.IsNullOrWhiteSpace(Library) ? null : Library,
                MaxResults: Math.Clamp(MaxResults, 1, 50000),
                SiteUrl: url.TrimEnd('/'));

            // Sites are searched one after another with the same progress and token; a
            // cancellation or exception on any site leaves the loop and leaves Results unchanged,
            // dropping hits already gathered.
            var siteResults = await _searchService.SearchFilesAsync(ctx, options, progress, ct);
            allItems.AddRange(siteResults);
        }

        // Results is bound to the UI, so the replacement is marshalled to the WPF dispatcher; with
        // no running Application, as in tests, it is assigned directly on the current thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            await dispatcher.InvokeAsync(
                () => Results = new ObservableCollection<SearchResult>(allItems));
        }
        else
        {
            Results = new ObservableCollection<SearchResult>(allItems);
        }
    }

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        _currentProfile = profile;
        // Clearing results on a tenant switch stops exports from writing hits from the previous
        // tenant; the setter already refreshes the commands, so the calls below repeat that.
        Results = new ObservableCollection<SearchResult>();
        OnPropertyChanged(nameof(CurrentProfile));
        ExportCsvCommand.NotifyCanExecuteChanged();
        ExportHtmlCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Sets the profile without clearing results or raising notifications.
    /// </summary>
    internal void SetCurrentProfile(TenantProfile profile) => _currentProfile = profile;

    private bool CanExport() => Results.Count > 0;

    private async Task ExportCsvAsync()
    {
        if (Results.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export search results to CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            FileName = "search_results"
        };

        // ShowDialog returns a nullable bool; any result other than true, such as a cancelled
        // dialog, ends the export without writing.
        if (dialog.ShowDialog() != true) return;

        // Write errors go to StatusMessage and the log instead of being thrown; the file is opened
        // only after a successful write.
        try
        {
            await _csvExportService.WriteAsync(Results, dialog.FileName, CancellationToken.None);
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
            Title = "Export search results to HTML",
            Filter = "HTML files (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = "html",
            FileName = "search_results"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // Branding stays null when no branding service was injected; otherwise it pairs the
            // logo from GetMspLogoAsync with the current profile's ClientLogo, and either one may
            // be null.
            ReportBranding? branding = null;
            if (_brandingService is not null)
            {
                LogoData? msp = await _brandingService.GetMspLogoAsync();
                LogoData? client = _currentProfile?.ClientLogo;
                branding = new ReportBranding(msp, client);
            }
            await _htmlExportService.WriteAsync(Results, dialog.FileName, CancellationToken.None, branding);
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
            _logger.LogError(ex, "HTML export failed.");
        }
    }

    /// <summary>
    /// Splits the raw extension filter input into a normalised array.
    /// Strips leading dots, converts to lower-case, and removes empty entries.
    /// </summary>
    private static string[] ParseExtensions(string input)
    {
        // Example: " .PDF, docx;.pdf " splits into ".PDF", "docx", ".pdf", which become "pdf",
        // "docx", "pdf" and then, after Distinct, ["pdf", "docx"]; a lone "." is trimmed to empty
        // and dropped.
        if (string.IsNullOrWhiteSpace(input)) return Array.Empty<string>();
        return input
            .Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.TrimStart('.').ToLowerInvariant())
            .Where(e => e.Length > 0)
            .Distinct()
            .ToArray();
    }

    private static void OpenFile(string filePath)
    {
        try
        {
            // UseShellExecute passes the path to the shell, so the file opens in whatever program
            // is registered for its extension.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch
        {
            // Best effort -- the OS may have no registered handler for
            // .csv/.html. The export already succeeded.
        }
    }

}
