/*
 * Scans the permissions of every selected site, keeps the rows, filters them and exports them to
 * CSV or HTML. RunOperationAsync walks the GlobalSites URLs and gets a context for each site from
 * the session manager. When a scan fails with access denied and auto-ownership is on, it elevates
 * through the admin site, rescans and flags the rows. It then replaces Results and rebuilds
 * FilteredResults, and then SimplifiedResults and Summaries. ActiveItemsSource picks which list
 * the view shows. Switching tenants clears all of these lists, and the export commands stay
 * disabled until Results has rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.ViewModels;

namespace SharepointToolbox.ViewModels.Tabs;

public partial class PermissionsViewModel : FeatureViewModelBase
{
    private readonly IPermissionsService          _permissionsService;
    private readonly ISiteListService             _siteListService;
    private readonly ISessionManager              _sessionManager;
    /// <summary>
    /// Both export services are null when the test constructor is used, and each export method then
    /// returns at once.
    /// </summary>
    private readonly CsvExportService?            _csvExportService;
    private readonly HtmlExportService?           _htmlExportService;
    private readonly IBrandingService?            _brandingService;
    /// <summary>
    /// Only the primary constructor assigns this field. When it is null, HTML export writes
    /// SharePoint groups without expanding their members.
    /// </summary>
    private readonly ISharePointGroupResolver?    _groupResolver;
    private readonly ILogger<FeatureViewModelBase> _logger;
    private readonly SettingsService?              _settingsService;
    /// <summary>
    /// This service is read only in the scan's access-denied catch filter. When it is null, an
    /// access-denied error is not caught and ends the whole scan.
    /// </summary>
    private readonly IOwnershipElevationService?  _ownershipService;   // auto-elevation

    /// <summary>
    /// Set by OnTenantSwitched or SetCurrentProfile. Its ClientId and Name are copied into every
    /// per-site profile. When it is null, scans use empty strings and HTML export skips group
    /// resolution.
    /// </summary>
    internal TenantProfile? _currentProfile;

    [ObservableProperty] private bool _includeInherited;
    [ObservableProperty] private bool _scanFolders = true;
    [ObservableProperty] private bool _mergePermissions;
    /// <summary>
    /// Passed only to the HTML export, never to the CSV export.
    /// </summary>
    [ObservableProperty] private bool _hideSystemGroupRaw = true;   // default-on
    /// <summary>
    /// The value 999 marks unlimited depth and is what IsMaxDepth reads and writes.
    /// </summary>
    [ObservableProperty] private int  _folderDepth = 1;

    /// <summary>
    /// IsMaxDepth is derived from FolderDepth, so bindings on it need their own notification
    /// whenever the depth changes.
    /// </summary>
    partial void OnFolderDepthChanged(int value) => OnPropertyChanged(nameof(IsMaxDepth));

    public bool IsMaxDepth
    {
        get => FolderDepth >= 999;
        // Setting it to true forces depth 999. Setting it to false resets the depth to 1 only when
        // it was at the maximum, so a depth of 3 stays 3.
        set
        {
            if (value) FolderDepth = 999;
            else if (FolderDepth >= 999) FolderDepth = 1;
            // Raised even when FolderDepth did not change, for example when true is set while the
            // depth is already 999, so a bound checkbox re-reads the value.
            OnPropertyChanged(nameof(IsMaxDepth));
        }
    }

    // Advanced report options
    [ObservableProperty] private bool _excludeSharingLinks;
    [ObservableProperty] private bool _excludeSystemGroups;

    /// <summary>
    /// These filters re-derive the visible rows from the stored Results without rescanning.
    /// </summary>
    partial void OnExcludeSharingLinksChanged(bool value) => RefreshAfterFilterChange();
    partial void OnExcludeSystemGroupsChanged(bool value) => RefreshAfterFilterChange();

    // Include subsites
    [ObservableProperty] private bool _includeSubsites;

    /// <summary>
    /// The full, unfiltered permission scan results.
    /// <see cref="PermissionEntry.WasAutoElevated"/> is set to <c>true</c> when the
    /// site was automatically elevated via IOwnershipElevationService after an Access Denied
    /// response.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PermissionEntry> _results = new();

    private IReadOnlyList<PermissionEntry> _filteredResults = Array.Empty<PermissionEntry>();

    /// <summary>Result sets after post-scan filter checkboxes are applied.</summary>
    public IReadOnlyList<PermissionEntry> FilteredResults
    {
        get => _filteredResults;
        private set => SetProperty(ref _filteredResults, value);
    }

    [ObservableProperty] private bool _isSimplifiedMode;
    [ObservableProperty] private bool _isDetailView = true;
    [ObservableProperty] private int _splitModeIndex;
    [ObservableProperty] private int _htmlLayoutIndex;

    /// <summary>
    /// Simplified data is rebuilt only when the mode turns on. Turning it off just switches
    /// ActiveItemsSource back to FilteredResults.
    /// </summary>
    partial void OnIsSimplifiedModeChanged(bool value)
    {
        if (value && Results.Count > 0)
            RebuildSimplifiedData();
        OnPropertyChanged(nameof(ActiveItemsSource));
    }

    partial void OnIsDetailViewChanged(bool value) => OnPropertyChanged(nameof(ActiveItemsSource));

    // Simplified view observable lists
    private IReadOnlyList<SimplifiedPermissionEntry> _simplifiedResults = Array.Empty<SimplifiedPermissionEntry>();
    private IReadOnlyList<PermissionSummary> _summaries = Array.Empty<PermissionSummary>();

    public IReadOnlyList<SimplifiedPermissionEntry> SimplifiedResults
    {
        get => _simplifiedResults;
        private set => SetProperty(ref _simplifiedResults, value);
    }

    public IReadOnlyList<PermissionSummary> Summaries
    {
        get => _summaries;
        private set => SetProperty(ref _summaries, value);
    }

    /// <summary>Returns the items source for the currently selected view mode.</summary>
    public object? ActiveItemsSource => IsSimplifiedMode ? (object?)SimplifiedResults : FilteredResults;

    /// <summary>
    /// Does nothing when there are no scan results, so toggling a filter before a scan leaves
    /// FilteredResults unchanged.
    /// </summary>
    private void RefreshAfterFilterChange()
    {
        if (Results.Count == 0) return;

        RebuildFilteredResults();
        if (IsSimplifiedMode)
            RebuildSimplifiedData();

        OnPropertyChanged(nameof(ActiveItemsSource));
    }

    private void RebuildFilteredResults()
    {
        // The Where clauses are chained lazily and stack, and ToList then freezes the result.
        // FilteredResults is therefore a snapshot that later changes to Results do not touch.
        IEnumerable<PermissionEntry> filtered = Results;

        // Keeps only rows whose SharingLinkType is null or empty, which drops every row that came
        // from a sharing link.
        if (ExcludeSharingLinks)
            filtered = filtered.Where(e => string.IsNullOrEmpty(e.SharingLinkType));

        // This is a case-insensitive substring match on GrantedThrough, so any grant path that
        // mentions that group name is removed.
        if (ExcludeSystemGroups)
            filtered = filtered.Where(e =>
                !e.GrantedThrough.Contains("Limited Access System Group", StringComparison.OrdinalIgnoreCase));

        FilteredResults = filtered.ToList();
    }

    public IAsyncRelayCommand ExportCsvCommand  { get; }
    public IAsyncRelayCommand ExportHtmlCommand { get; }

    /// <summary>
    /// Primary constructor — wires real export services.
    /// </summary>
    public PermissionsViewModel(
        IPermissionsService permissionsService,
        ISiteListService siteListService,
        ISessionManager sessionManager,
        CsvExportService csvExportService,
        HtmlExportService htmlExportService,
        IBrandingService brandingService,
        ILogger<FeatureViewModelBase> logger,
        ISharePointGroupResolver? groupResolver = null,
        SettingsService? settingsService = null,
        IOwnershipElevationService? ownershipService = null) : base(logger)
    {
        _permissionsService = permissionsService;
        _siteListService    = siteListService;
        _sessionManager     = sessionManager;
        _csvExportService   = csvExportService;
        _htmlExportService  = htmlExportService;
        _brandingService    = brandingService;
        _groupResolver      = groupResolver;
        _logger             = logger;
        _settingsService    = settingsService;
        _ownershipService   = ownershipService;
        // CanExport is re-evaluated only when NotifyCanExecuteChanged is called, which happens
        // after a tenant switch and at the end of a scan.
        ExportCsvCommand  = new AsyncRelayCommand(ct => ExportCsvAsync(ct),  CanExport);
        ExportHtmlCommand = new AsyncRelayCommand(ct => ExportHtmlAsync(ct), CanExport);
    }

    /// <summary>
    /// Secondary constructor — used by tests.
    /// Export services are null, so ExportCsvAsync/ExportHtmlAsync no-op.
    /// </summary>
    internal PermissionsViewModel(
        IPermissionsService permissionsService,
        ISiteListService siteListService,
        ISessionManager sessionManager,
        ILogger<FeatureViewModelBase> logger,
        IBrandingService? brandingService = null,
        SettingsService? settingsService = null,
        IOwnershipElevationService? ownershipService = null) : base(logger)
    {
        _permissionsService = permissionsService;
        _siteListService    = siteListService;
        _sessionManager     = sessionManager;
        _csvExportService   = null;
        _htmlExportService  = null;
        _brandingService    = brandingService;
        _logger             = logger;
        _settingsService    = settingsService;
        _ownershipService   = ownershipService;
        ExportCsvCommand  = new AsyncRelayCommand(ct => ExportCsvAsync(ct),  CanExport);
        ExportHtmlCommand = new AsyncRelayCommand(ct => ExportHtmlAsync(ct), CanExport);
    }

    /// <summary>
    /// Canonical site-collection root derived from an object URL (file, folder,
    /// list item, or an already-canonical site URL). Drops any trailing path
    /// suffix.
    ///
    /// Rules:
    ///   "" or whitespace → ""
    ///   "https://host" → "https://host"
    ///   "https://host/" → "https://host"
    ///   "https://host/sites/Marketing" → "https://host/sites/Marketing"
    ///   "https://host/sites/Marketing/Shared Documents/sub/file.docx"
    ///     → "https://host/sites/Marketing"
    ///   "https://host/teams/Finance/Docs" → "https://host/teams/Finance"
    ///   "https://host/personal/user_com/Documents" → "https://host"
    /// </summary>
    internal static string DeriveSiteCollectionUrl(string objectUrl)
    {
        // Blank input yields an empty string, and a string that is not an absolute URI comes back
        // with only its trailing slashes trimmed.
        if (string.IsNullOrWhiteSpace(objectUrl)) return string.Empty;

        if (!Uri.TryCreate(objectUrl, UriKind.Absolute, out var uri))
            return objectUrl.TrimEnd('/');

        // The authority part keeps the scheme, the host and any non-default port, and drops the
        // path, query and fragment.
        var root = uri.GetLeftPart(UriPartial.Authority);
        var segments = uri.AbsolutePath.Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length >= 2
            && (segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase)
                || segments[0].Equals("teams", StringComparison.OrdinalIgnoreCase)))
        {
            return $"{root}/{segments[0]}/{segments[1]}";
        }

        return root;
    }

    /// <summary>
    /// Derives the admin center URL from a stored tenant URL.
    /// E.g. "https://contoso.sharepoint.com" → "https://contoso-admin.sharepoint.com"
    /// Returns the input unchanged if it already contains "-admin".
    /// </summary>
    internal static string DeriveAdminUrl(string tenantUrl)
    {
        // The Uri constructor throws when the value is not an absolute URI, so this method
        // requires a well-formed tenant URL.
        var trimmed = tenantUrl.TrimEnd('/');
        var uri = new Uri(trimmed);
        var host = uri.Host; // e.g. "contoso-admin.sharepoint.com" or "contoso.sharepoint.com"

        // The original string is returned untouched, including any trailing slash or path it had.
        if (host.Contains("-admin.sharepoint.com", StringComparison.OrdinalIgnoreCase))
            return tenantUrl;

        var adminHost = host.Replace(".sharepoint.com", "-admin.sharepoint.com", StringComparison.OrdinalIgnoreCase);
        return $"{uri.Scheme}://{adminHost}";
    }

    /// <summary>
    /// Returns true when the exception represents an HTTP 403 / SharePoint access denied condition.
    /// Checks for SharePoint SDK exception and raw HttpWebResponse with Forbidden status.
    /// </summary>
    private static bool IsAccessDenied(Exception ex)
    {
        // Only the exception itself is tested. Inner exceptions are not inspected, so a 403
        // wrapped inside another exception does not count as access denied.
        if (ex is Microsoft.SharePoint.Client.ServerUnauthorizedAccessException)
            return true;

        if (ex is System.Net.WebException webEx &&
            webEx.Response is System.Net.HttpWebResponse httpResp &&
            httpResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return true;

        return false;
    }

    /// <summary>
    /// Reads Settings.AutoTakeOwnership from the stored user settings.
    /// Returns false when SettingsService is unavailable (e.g., in tests).
    /// </summary>
    private async Task<bool> IsAutoTakeOwnershipEnabled()
    {
        // Auto-elevation is off when no settings service was injected.
        if (_settingsService == null) return false;
        var settings = await _settingsService.GetSettingsAsync();
        return settings.AutoTakeOwnership;
    }

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        // The collections are replaced rather than cleared, so rows from the previous tenant can
        // no longer be shown or exported.
        _currentProfile = profile;
        Results = new ObservableCollection<PermissionEntry>();
        FilteredResults = Array.Empty<PermissionEntry>();
        SimplifiedResults = Array.Empty<SimplifiedPermissionEntry>();
        Summaries = Array.Empty<PermissionSummary>();
        OnPropertyChanged(nameof(ActiveItemsSource));
        // Results is now empty, so both export commands become disabled.
        ExportCsvCommand.NotifyCanExecuteChanged();
        ExportHtmlCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Test-visible setter for <see cref="_currentProfile"/>. Tests inject a
    /// profile via this setter before invoking <see cref="TestRunOperationAsync"/>.</summary>
    internal void SetCurrentProfile(TenantProfile profile) => _currentProfile = profile;

    /// <summary>Test-visible wrapper for the protected RunOperationAsync.</summary>
    internal Task TestRunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
        => RunOperationAsync(ct, progress);

    // ---- Private helpers ----

    private bool CanExport() => Results.Count > 0;

    /// <summary>
    /// Export CSV with optional simplified data.
    /// </summary>
    private async Task ExportCsvAsync(CancellationToken ct)
    {
        // Guards against the test constructor and against a call made without a check of
        // can-execute.
        if (_csvExportService == null || Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title      = "Export permissions to CSV",
            Filter     = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            FileName   = "permissions"
        };

        // When the user cancels the dialog, the method returns silently with no status message.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Simplified rows are written only when that mode is on and has rows. Otherwise
            // FilteredResults is written, so the post-scan filters apply either way.
            if (IsSimplifiedMode && SimplifiedResults.Count > 0)
            {
                await _csvExportService.WriteAsync(
                    SimplifiedResults.ToList(),
                    dialog.FileName,
                    CurrentSplit, ct);
            }
            else
            {
                await _csvExportService.WriteAsync(FilteredResults, dialog.FileName, CurrentSplit, ct);
            }
            // The file is opened only when the write succeeded, because any exception skips
            // straight to the catch.
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            // Export errors are shown in the status bar and logged instead of being rethrown to
            // the command.
            StatusMessage = $"Export failed: {ex.Message}";
            _logger.LogError(ex, "CSV export failed.");
        }
    }

    private async Task ExportHtmlAsync(CancellationToken ct)
    {
        if (_htmlExportService == null || Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title      = "Export permissions to HTML",
            Filter     = "HTML files (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = "html",
            FileName   = "permissions"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // The report has branding only when a branding service exists. The client logo comes
            // from the current profile and may be null.
            ReportBranding? branding = null;
            if (_brandingService != null)
            {
                var mspLogo    = await _brandingService.GetMspLogoAsync();
                var clientLogo = _currentProfile?.ClientLogo;
                branding = new ReportBranding(mspLogo, clientLogo);
            }

            // Resolve SharePoint groups when a resolver is available.
            IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? resolvedGroups = null;
            if (_groupResolver != null && Results.Count > 0 && _currentProfile != null)
            {
                // Group SharePoint-group rows by the site collection of each row's own URL
                // and resolve each bucket against a context for that site.
                var spGroupRows = FilteredResults
                    .Where(r => r.PrincipalType == "SharePointGroup")
                    .SelectMany(r => r.Users.Split(';', StringSplitOptions.RemoveEmptyEntries)
                                            .Select(n => (SiteUrl: DeriveSiteCollectionUrl(r.Url), Name: n.Trim())))
                    .Where(x => x.Name.Length > 0)
                    .ToList();

                // Site URLs are grouped case-insensitively, so URLs that differ only in casing
                // share one bucket and one context.
                var buckets = spGroupRows
                    .GroupBy(x => x.SiteUrl, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (buckets.Count > 0)
                {
                    var merged = new Dictionary<
                        string,
                        IReadOnlyList<ResolvedMember>>(StringComparer.OrdinalIgnoreCase);

                    foreach (var bucket in buckets)
                    {
                        // Each group name is resolved once per site, even when many rows name it.
                        var distinctNames = bucket.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        try
                        {
                            // The profile reuses the current client id and name but points at the
                            // bucket's site collection, so the context is opened on that site.
                            var bucketProfile = new TenantProfile
                            {
                                TenantUrl = bucket.Key,
                                ClientId  = _currentProfile.ClientId,
                                Name      = _currentProfile.Name
                            };
                            var ctx      = await _sessionManager.GetOrCreateContextAsync(bucketProfile, ct);
                            // Every resolved entry is then stored under a key built from the
                            // bucket's site URL and the group name.
                            var resolved = await _groupResolver.ResolveGroupsAsync(ctx, _currentProfile.ClientId, distinctNames, ct);

                            // Keys name the site collection and the group, so a name resolved in
                            // more than one site collection keeps each site's members.
                            foreach (var kv in resolved)
                                merged[PermissionHtmlFragments.GroupMembersKey(bucket.Key, kv.Key)] = kv.Value;   // ordinal case-insensitive merge
                        }
                        catch (Exception bucketEx)
                        {
                            // Any failure for one site is logged and that site's groups stay
                            // unexpanded. The other buckets are still resolved.
                            _logger.LogWarning(
                                bucketEx,
                                "Group resolution failed for {Site} — continuing without member expansion.",
                                bucket.Key);
                            // Continue with remaining buckets; merged entries for this site omitted.
                        }
                    }

                    // This stays null when no group rows exist. It can be an empty dictionary when
                    // every bucket failed.
                    resolvedGroups = merged;
                }
            }

            // This follows the same row choice as the CSV export, but adds the layout, the
            // branding, the resolved members and the system-group flag.
            if (IsSimplifiedMode && SimplifiedResults.Count > 0)
            {
                await _htmlExportService.WriteAsync(
                    SimplifiedResults.ToList(),
                    dialog.FileName,
                    CurrentSplit, CurrentLayout, ct, branding, resolvedGroups,
                    HideSystemGroupRaw);
            }
            else
            {
                await _htmlExportService.WriteAsync(
                    FilteredResults, dialog.FileName, CurrentSplit, CurrentLayout,
                    ct, branding, resolvedGroups, HideSystemGroupRaw);
            }
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
            _logger.LogError(ex, "HTML export failed.");
        }
    }

    /// <summary>
    /// An index of 1 selects per-site output, and every other index selects a single report.
    /// </summary>
    private ReportSplitMode CurrentSplit =>
        SplitModeIndex == 1 ? ReportSplitMode.BySite : ReportSplitMode.Single;

    /// <summary>
    /// An index of 1 selects one tabbed file, and every other index selects separate files.
    /// </summary>
    private HtmlSplitLayout CurrentLayout =>
        HtmlLayoutIndex == 1 ? HtmlSplitLayout.SingleTabbed : HtmlSplitLayout.SeparateFiles;

    private static void OpenFile(string filePath)
    {
        try
        {
            // Shell execution opens the file in the application associated with its extension.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch
        {
            // Opening the file is best-effort
        }
    }

    /// <summary>
    /// Rebuilds simplified entries and summaries from the filtered results.
    /// Applies noise filtering for simplified mode.
    /// </summary>
    private void RebuildSimplifiedData()
    {
        // Noise is removed from the already filtered rows, so the checkbox filters and the noise
        // filter both apply to the simplified view and its summaries.
        var noiseFiltered = FilteredResults.Where(e =>
            !IsSimplifiedModeNoise(e));
        SimplifiedResults = SimplifiedPermissionEntry.WrapAll(noiseFiltered);
        Summaries         = PermissionSummaryBuilder.Build(SimplifiedResults);
    }

    private static bool IsSimplifiedModeNoise(PermissionEntry e)
    {
        // A row counts as noise when "SharePointHome" appears, ignoring case, in either its users
        // or its grant path.
        if (e.Users.Contains("SharePointHome", StringComparison.OrdinalIgnoreCase) ||
            e.GrantedThrough.Contains("SharePointHome", StringComparison.OrdinalIgnoreCase))
            return true;
        // Each semicolon-separated login is trimmed and checked for the "c:0u.c|tenant|" claim
        // prefix. One match marks the whole row as noise.
        if (e.UserLogins.Split(';').Any(l => l.Trim().StartsWith("c:0u.c|tenant|", StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }

    protected override async Task RunOperationAsync(
        CancellationToken ct,
        IProgress<OperationProgress> progress)
    {
        // Blank URLs are dropped. If none remain, only the status message changes and the previous
        // Results are kept.
        var urls = GlobalSites.Select(s => s.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (urls.Count == 0)
        {
            StatusMessage = TranslationSource.Instance["err.no_sites_selected"];
            return;
        }

        var allEntries = new List<PermissionEntry>();
        // The options are captured once, so changing checkboxes during the scan does not affect
        // the sites still to be scanned.
        var scanOptions = new ScanOptions(
            IncludeInherited:  IncludeInherited,
            ScanFolders:       ScanFolders,
            FolderDepth:       FolderDepth,
            IncludeSubsites:   IncludeSubsites);

        // Check auto-take-ownership setting before the scan loop
        var autoOwnership = await IsAutoTakeOwnershipEnabled();

        // Counts finished sites for progress. For example, with three sites the reports read 0/3,
        // then 1/3, then 2/3 as each site starts.
        int processed = 0;
        foreach (var url in urls)
        {
            // Cancelling between sites throws here. Results is assigned only after the loop, so
            // entries already collected are dropped.
            ct.ThrowIfCancellationRequested();
            progress.Report(new OperationProgress(processed, urls.Count, $"Scanning {url}..."));

            // The site URL is used as TenantUrl, so the session manager returns a context for that
            // specific site.
            var profile = new TenantProfile
            {
                TenantUrl = url,
                ClientId  = _currentProfile?.ClientId ?? string.Empty,
                Name      = _currentProfile?.Name     ?? string.Empty
            };

            bool wasElevated = false;
            IReadOnlyList<PermissionEntry> siteEntries;
            // The catch below applies only to access denied when an ownership service exists and
            // the setting is on. Any other failure propagates and ends the whole scan.
            try
            {
                var siteCtx = await _sessionManager.GetOrCreateContextAsync(profile, ct);
                siteEntries = await _permissionsService.ScanSiteAsync(siteCtx, scanOptions, progress, ct);
            }
            catch (Exception ex) when (IsAccessDenied(ex) && _ownershipService != null && autoOwnership)
            {
                // Site enumeration threw an access-denied error — derive admin URL and auto-elevate.
                _logger.LogWarning(
                    "Access denied on {Url}, auto-elevating ownership...", url);

                var adminUrl = DeriveAdminUrl(_currentProfile?.TenantUrl ?? url);
                var adminProfile = new TenantProfile
                {
                    TenantUrl = adminUrl,
                    ClientId  = _currentProfile?.ClientId ?? string.Empty,
                    Name      = _currentProfile?.Name     ?? string.Empty
                };

                var adminCtx = await _sessionManager.GetOrCreateContextAsync(adminProfile, ct);
                // The elevation runs through the admin context and targets the site URL that was
                // denied.
                await _ownershipService.ElevateAsync(adminCtx, url, string.Empty, ct);

                // Re-fetch the site context and rescan now that ownership is set on the site
                var siteCtx = await _sessionManager.GetOrCreateContextAsync(profile, ct);
                // A second failure here is not caught and aborts the scan.
                siteEntries = await _permissionsService.ScanSiteAsync(siteCtx, scanOptions, progress, ct);
                // The flag is set only after the rescan succeeds.
                wasElevated = true;
            }

            // Mark entries with WasAutoElevated when elevation occurred
            if (wasElevated)
            {
                // The with expression creates flagged copies and leaves the entries returned by
                // the service unchanged.
                allEntries.AddRange(siteEntries.Select(e => e with { WasAutoElevated = true }));
            }
            else
            {
                allEntries.AddRange(siteEntries);
            }
            processed++;
        }

        // Always update Results and trigger UI refresh, even when zero entries found
        var dispatcher = Application.Current?.Dispatcher;
        // Application.Current is null when no WPF application is running, as in tests, and the
        // updates then run inline on the current thread.
        if (dispatcher is not null)
        {
            await dispatcher.InvokeAsync(() =>
            {
                // Results is replaced even when the scan found nothing, which clears rows from
                // earlier scans.
                Results = new ObservableCollection<PermissionEntry>(allEntries);
                RebuildFilteredResults();
                if (IsSimplifiedMode)
                    RebuildSimplifiedData();
                OnPropertyChanged(nameof(ActiveItemsSource));
            });
        }
        else
        {
            Results = new ObservableCollection<PermissionEntry>(allEntries);
            RebuildFilteredResults();
            if (IsSimplifiedMode)
                RebuildSimplifiedData();
            OnPropertyChanged(nameof(ActiveItemsSource));
        }
        // Results has changed, so the export commands re-read CanExport and enable or disable
        // themselves.
        ExportCsvCommand.NotifyCanExecuteChanged();
        ExportHtmlCommand.NotifyCanExecuteChanged();
    }
}
