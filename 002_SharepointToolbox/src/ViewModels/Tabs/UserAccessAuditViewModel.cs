/*
 * Backs the user access audit tab: people are gathered into SelectedUsers from a Graph search or
 * from a directory list shown through a filtered WPF collection view, and RunOperationAsync, the
 * base class's overridden operation, passes their principal names, the scan options and the global
 * sites to the audit service. The returned entries replace Results, whose change handler rebuilds
 * FilteredResults, raises the count properties and re-evaluates both export commands. Both exports
 * write FilteredResults rather than Results, so the text filter shapes the report, and then open
 * the written file. A tenant switch stores the profile that audits, searches and directory loads
 * require, cancels any directory load and clears results, selections, search hits and browse
 * state, leaving the search text, scan options and export options as they were.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;

namespace SharepointToolbox.ViewModels.Tabs;

/// <summary>
/// User Access Audit tab: the user picks people (search or directory browse), then the audit
/// lists what access they hold across the globally selected sites.
/// </summary>
public partial class UserAccessAuditViewModel : FeatureViewModelBase
{
    private readonly IUserAccessAuditService      _auditService;
    private readonly IGraphUserSearchService      _searchService;
    private readonly ISessionManager              _sessionManager;
    private readonly UserAccessCsvExportService?  _csvExportService;
    private readonly UserAccessHtmlExportService? _htmlExportService;
    /// <summary>
    /// _brandingService and _directoryService may be null: without branding the HTML export passes
    /// no branding object, and without the directory service LoadDirectoryAsync returns at once.
    /// </summary>
    private readonly IBrandingService?            _brandingService;
    private readonly IGraphUserDirectoryService?  _directoryService;
    private readonly ILogger<FeatureViewModelBase> _logger;

    /// <summary>
    /// Source of the directory load in progress; a new load, a tenant switch or
    /// CancelDirectoryLoadCommand cancels it.
    /// </summary>
    private CancellationTokenSource? _directoryCts;

    /// <summary>
    /// Set only by OnTenantSwitched here and internal, so the assembly can set it directly; while
    /// null, audit, search and directory load stop with the no-tenant message.
    /// </summary>
    internal TenantProfile? _currentProfile;

    // ---- Search and selection ----

    [ObservableProperty] private string _searchQuery = string.Empty;

    /// <summary>
    /// Hits of the latest successful search; a blank query or a failed search leaves them as they
    /// were.
    /// </summary>
    public ObservableCollection<GraphUserResult> SearchResults { get; } = new();

    /// <summary>
    /// Users to audit, unique by principal name ignoring case (see AddUser); their principal names
    /// become the audit logins.
    /// </summary>
    public ObservableCollection<GraphUserResult> SelectedUsers { get; } = new();

    /// <summary>
    /// Computed on each read from the localized format and the count; the CollectionChanged handler
    /// in the constructor raises it on every add or clear.
    /// </summary>
    public string SelectedUsersLabel =>
        string.Format(TranslationSource.Instance["audit.users.selected"], SelectedUsers.Count);

    // ---- Scan options (as on the Permissions tab) ----

    [ObservableProperty] private bool _includeInherited;
    /// <summary>
    /// Defaults: folders scanned to depth 1, inherited permissions and subsites off; all four go
    /// into ScanOptions unchanged.
    /// </summary>
    [ObservableProperty] private bool _scanFolders = true;
    [ObservableProperty] private int  _folderDepth = 1;
    [ObservableProperty] private bool _includeSubsites;

    // ---- Results ----

    [ObservableProperty] private ObservableCollection<UserAccessEntry> _results = new();
    /// <summary>
    /// Trimmed, then matched as a case-insensitive substring of display name, login, site title,
    /// object title or permission level; blank keeps every row.
    /// </summary>
    [ObservableProperty] private string _filterText = string.Empty;

    private IReadOnlyList<UserAccessEntry> _filteredResults = Array.Empty<UserAccessEntry>();

    /// <summary>Results whose user, site, object or permission contains FilterText.</summary>
    public IReadOnlyList<UserAccessEntry> FilteredResults
    {
        get => _filteredResults;
        private set => SetProperty(ref _filteredResults, value);
    }

    /// <summary>
    /// These three counts are computed on each read from Results; OnResultsChanged raises them
    /// because Results is only ever replaced as a whole here. SitesCount treats URLs differing only
    /// in case as one site.
    /// </summary>
    public int TotalAccessCount => Results.Count;
    /// <summary>Sites are counted by distinct URL.</summary>
    public int SitesCount => Results.Select(r => r.SiteUrl).Distinct(StringComparer.OrdinalIgnoreCase).Count();
    public int HighPrivilegeCount => Results.Count(r => r.IsHighPrivilege);

    /// <summary>
    /// SplitModeIndex and HtmlLayoutIndex are mapped by CurrentSplit and CurrentLayout;
    /// MergePermissions is passed as is to both exporters.
    /// </summary>
    [ObservableProperty] private int  _splitModeIndex;
    [ObservableProperty] private int  _htmlLayoutIndex;
    [ObservableProperty] private bool _mergePermissions;

    // ---- Directory browse ----

    [ObservableProperty] private bool _isBrowseMode;
    /// <summary>
    /// Only filters the view, since guests are always loaded; false shows only users whose UserType
    /// is Member in any case.
    /// </summary>
    [ObservableProperty] private bool _includeGuests;
    [ObservableProperty] private string _directoryFilterText = string.Empty;
    [ObservableProperty] private bool _isLoadingDirectory;
    /// <summary>
    /// Shows the running count during a load, then the final count, the cancelled text or the error
    /// text.
    /// </summary>
    [ObservableProperty] private string _directoryLoadStatus = string.Empty;

    /// <summary>
    /// Filled only by LoadDirectoryAsync; DirectoryUsersView sorts and filters it without changing
    /// the collection.
    /// </summary>
    public ObservableCollection<GraphDirectoryUser> DirectoryUsers { get; } = new();

    private ICollectionView? _directoryUsersView;
    /// <summary>
    /// Stays null until the view is first created, so filter changes before then only raise
    /// DirectoryUserCount.
    /// </summary>
    private Action? _refreshDirectoryUsersView;

    /// <summary>
    /// DirectoryUsers sorted by DisplayName, members only unless IncludeGuests, and matching
    /// DirectoryFilterText on name, department or job title. Made when first read.
    /// </summary>
    public ICollectionView DirectoryUsersView => _directoryUsersView ??= CreateDirectoryUsersView();

    /// <summary>
    /// Counts the items that pass the view's filter; being computed, it is raised by hand after
    /// each load and filter change, and reading it creates the view if needed.
    /// </summary>
    public int DirectoryUserCount => DirectoryUsersView.Cast<object>().Count();

    public IAsyncRelayCommand SearchCommand { get; }
    public IRelayCommand<GraphUserResult?> AddUserCommand { get; }
    public IAsyncRelayCommand ExportCsvCommand { get; }
    public IAsyncRelayCommand ExportHtmlCommand { get; }
    public IAsyncRelayCommand LoadDirectoryCommand { get; }
    public IRelayCommand CancelDirectoryLoadCommand { get; }
    public IRelayCommand<GraphDirectoryUser?> SelectDirectoryUserCommand { get; }

    /// <summary>
    /// Primary constructor — wires real export services.
    /// </summary>
    public UserAccessAuditViewModel(
        IUserAccessAuditService auditService,
        IGraphUserSearchService searchService,
        ISessionManager sessionManager,
        UserAccessCsvExportService csvExportService,
        UserAccessHtmlExportService htmlExportService,
        IBrandingService brandingService,
        IGraphUserDirectoryService directoryService,
        ILogger<FeatureViewModelBase> logger)
        : this(auditService, searchService, sessionManager, logger, brandingService, directoryService)
    {
        _csvExportService  = csvExportService;
        _htmlExportService = htmlExportService;
    }

    /// <summary>
    /// Secondary constructor — used by tests.
    /// Export services are null, so ExportCsvAsync/ExportHtmlAsync no-op.
    /// </summary>
    internal UserAccessAuditViewModel(
        IUserAccessAuditService auditService,
        IGraphUserSearchService searchService,
        ISessionManager sessionManager,
        ILogger<FeatureViewModelBase> logger,
        IBrandingService? branding = null,
        IGraphUserDirectoryService? directory = null) : base(logger)
    {
        _auditService     = auditService;
        _searchService    = searchService;
        _sessionManager   = sessionManager;
        _brandingService  = branding;
        _directoryService = directory;
        _logger           = logger;

        // Keeps the selected-count label current on every add or clear of SelectedUsers.
        SelectedUsers.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SelectedUsersLabel));
        SearchCommand              = new AsyncRelayCommand(SearchAsync);
        AddUserCommand             = new RelayCommand<GraphUserResult?>(AddUser);
        // CanExport reads Results, so the commands are notified whenever Results changes.
        ExportCsvCommand           = new AsyncRelayCommand(ct => ExportCsvAsync(ct),  CanExport);
        ExportHtmlCommand          = new AsyncRelayCommand(ct => ExportHtmlAsync(ct), CanExport);
        LoadDirectoryCommand       = new AsyncRelayCommand(LoadDirectoryAsync);
        // Only signals the token; LoadDirectoryAsync's catch then sets the cancelled status.
        CancelDirectoryLoadCommand = new RelayCommand(() => _directoryCts?.Cancel());
        // Maps the directory row to a search result so AddUser's duplicate check applies to both
        // sources.
        SelectDirectoryUserCommand = new RelayCommand<GraphDirectoryUser?>(
            u => { if (u != null) AddUser(new GraphUserResult(u.DisplayName, u.UserPrincipalName, u.Mail)); });
    }

    /// <summary>Test-visible wrapper for the protected RunOperationAsync.</summary>
    internal Task TestRunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
        => RunOperationAsync(ct, progress);

    /// <summary>Test-visible wrapper for the directory load.</summary>
    internal Task TestLoadDirectoryAsync() => LoadDirectoryAsync();

    /// <summary>
    /// Sites are checked before the tenant, so with neither the no-sites message wins; either early
    /// return leaves the previous Results in place.
    /// </summary>
    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        if (GlobalSites.Count == 0)
        {
            StatusMessage = TranslationSource.Instance["err.no_sites_selected"];
            return;
        }
        if (_currentProfile == null)
        {
            StatusMessage = TranslationSource.Instance["err.no_tenant_connected"];
            return;
        }

        var scanOptions = new ScanOptions(
            IncludeInherited: IncludeInherited,
            ScanFolders:      ScanFolders,
            FolderDepth:      FolderDepth,
            IncludeSubsites:  IncludeSubsites);
        // Logins are principal names, the same key AddUser deduplicates on.
        var logins = SelectedUsers.Select(u => u.UserPrincipalName).ToList();

        // Progress and cancellation go straight to the service; if it throws, Results is not
        // replaced.
        var entries = await _auditService.AuditUsersAsync(
            _sessionManager, _currentProfile, logins, GlobalSites, scanOptions, progress, ct);

        // The command awaits this method on the UI thread, so Results is replaced there.
        Results = new ObservableCollection<UserAccessEntry>(entries);
    }

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        _currentProfile = profile;
        // Signals any running directory load to stop; its catch reports cancellation and its
        // finally clears the loading flag.
        _directoryCts?.Cancel();
        // A new empty collection rather than Clear, so OnResultsChanged runs and the counts,
        // filtered list and export commands reset.
        Results = new ObservableCollection<UserAccessEntry>();
        SelectedUsers.Clear();
        SearchResults.Clear();
        FilterText = string.Empty;
        DirectoryUsers.Clear();
        IsBrowseMode = false;
        // Setting DirectoryFilterText and IncludeGuests also refreshes the view through their
        // change handlers.
        DirectoryFilterText = string.Empty;
        DirectoryLoadStatus = string.Empty;
        IsLoadingDirectory = false;
        IncludeGuests = false;
    }

    /// <summary>
    /// Runs when Results is assigned a different collection; edits inside the collection would not
    /// reach it.
    /// </summary>
    partial void OnResultsChanged(ObservableCollection<UserAccessEntry> value)
    {
        RebuildFilteredResults();
        OnPropertyChanged(nameof(TotalAccessCount));
        OnPropertyChanged(nameof(SitesCount));
        OnPropertyChanged(nameof(HighPrivilegeCount));
        ExportCsvCommand.NotifyCanExecuteChanged();
        ExportHtmlCommand.NotifyCanExecuteChanged();
    }

    partial void OnFilterTextChanged(string value) => RebuildFilteredResults();

    /// <summary>
    /// Both branches copy into a new list, so FilteredResults changes only when Results or
    /// FilterText is set. Example: "  read " trims to "read", keeping an entry with permission
    /// level "Read" and one whose site title is "Spreadsheets".
    /// </summary>
    private void RebuildFilteredResults()
    {
        var text = FilterText.Trim();
        FilteredResults = text.Length == 0
            ? Results.ToList()
            : Results.Where(r =>
                    r.UserDisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || r.UserLogin.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || r.SiteTitle.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || r.ObjectTitle.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || r.PermissionLevel.Contains(text, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    // ---- Search and selection ----

    private async Task SearchAsync(CancellationToken ct)
    {
        // The tenant is checked before the query, so a blank query with no tenant still shows the
        // no-tenant message.
        if (_currentProfile == null)
        {
            StatusMessage = TranslationSource.Instance["err.no_tenant_connected"];
            return;
        }
        if (string.IsNullOrWhiteSpace(SearchQuery)) return;

        try
        {
            var found = await _searchService.SearchUsersAsync(_currentProfile.ClientId, SearchQuery.Trim(), 10, ct);
            // Cleared only after the service returns, so a failed search keeps the previous hits.
            SearchResults.Clear();
            foreach (var user in found) SearchResults.Add(user);
        }
        catch (Exception ex)
        {
            // Cancellation is an Exception too, so it also lands here with its message and is
            // logged.
            StatusMessage = $"{TranslationSource.Instance["err.generic"]} {ex.Message}";
            _logger.LogError(ex, "User search failed.");
        }
    }

    /// <summary>Adds a user to the selection unless the same principal name is already there.</summary>
    private void AddUser(GraphUserResult? user)
    {
        if (user == null) return;
        if (SelectedUsers.Any(u => string.Equals(u.UserPrincipalName, user.UserPrincipalName, StringComparison.OrdinalIgnoreCase)))
            return;
        SelectedUsers.Add(user);
    }

    // ---- Directory browse ----

    private async Task LoadDirectoryAsync()
    {
        // Without a directory service the command does nothing, not even the tenant check.
        if (_directoryService == null) return;
        if (_currentProfile == null)
        {
            StatusMessage = TranslationSource.Instance["err.no_tenant_connected"];
            return;
        }

        // An earlier load is told to stop before this one starts.
        _directoryCts?.Cancel();
        // The local cts keeps this load's token even if a later load replaces _directoryCts.
        var cts = _directoryCts = new CancellationTokenSource();
        IsLoadingDirectory = true;
        try
        {
            // Guests are loaded too; IncludeGuests only filters the view.
            var users = await _directoryService.GetUsersAsync(
                _currentProfile.ClientId, includeGuests: true,
                new Progress<int>(n => DirectoryLoadStatus = string.Format(TranslationSource.Instance["audit.dir.loaded"], n)),
                cts.Token);
            // Cleared only after the whole result arrives, so a cancelled or failed load leaves
            // the earlier list in place.
            DirectoryUsers.Clear();
            foreach (var user in users) DirectoryUsers.Add(user);
            // Overwrites the last progress report with the returned count, e.g. reports of 500 and
            // 1000 followed by a final 1042.
            DirectoryLoadStatus = string.Format(TranslationSource.Instance["audit.dir.loaded"], users.Count);
        }
        catch (OperationCanceledException)
        {
            DirectoryLoadStatus = TranslationSource.Instance["audit.dir.cancelled"];
        }
        catch (Exception ex)
        {
            DirectoryLoadStatus = $"{TranslationSource.Instance["err.generic"]} {ex.Message}";
            _logger.LogError(ex, "Directory load failed.");
        }
        finally
        {
            // Runs on success, cancellation and error alike, so the loading flag drops and the
            // count is re-read each time.
            IsLoadingDirectory = false;
            OnPropertyChanged(nameof(DirectoryUserCount));
        }
    }

    /// <summary>
    /// GetDefaultView returns the collection's shared default view, so this sort and filter apply
    /// to every binding of DirectoryUsers that uses it.
    /// </summary>
    private ICollectionView CreateDirectoryUsersView()
    {
        var view = CollectionViewSource.GetDefaultView(DirectoryUsers);
        view.SortDescriptions.Add(new SortDescription(nameof(GraphDirectoryUser.DisplayName), ListSortDirection.Ascending));
        // The filter reads IncludeGuests and DirectoryFilterText when it runs, which is only on a
        // refresh.
        view.Filter = o => o is GraphDirectoryUser u && IsDirectoryUserShown(u);
        _refreshDirectoryUsersView = view.Refresh;
        return view;
    }

    /// <summary>
    /// Example: with IncludeGuests off and filter "sales", a Member in department "Sales" shows and
    /// a Guest does not; a null department or job title counts as no match.
    /// </summary>
    private bool IsDirectoryUserShown(GraphDirectoryUser user)
    {
        if (!IncludeGuests && !string.Equals(user.UserType, "Member", StringComparison.OrdinalIgnoreCase))
            return false;
        var text = DirectoryFilterText.Trim();
        return text.Length == 0
            || user.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)
            || (user.Department?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
            || (user.JobTitle?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    partial void OnIncludeGuestsChanged(bool value) => RefreshDirectoryUsersView();
    partial void OnDirectoryFilterTextChanged(string value) => RefreshDirectoryUsersView();

    /// <summary>Re-applies the filter once the view exists; the count follows it.</summary>
    private void RefreshDirectoryUsersView()
    {
        // The count is raised even before the view exists; reading it then creates the view.
        _refreshDirectoryUsersView?.Invoke();
        OnPropertyChanged(nameof(DirectoryUserCount));
    }

    // ---- Export ----

    private bool CanExport() => Results.Count > 0;

    /// <summary>Index 1 splits by site, index 2 by user; any other index writes one report.</summary>
    private ReportSplitMode CurrentSplit => SplitModeIndex switch
    {
        1 => ReportSplitMode.BySite,
        2 => ReportSplitMode.ByUser,
        _ => ReportSplitMode.Single,
    };

    /// <summary>
    /// Index 1 gives SingleTabbed; any other index gives SeparateFiles.
    /// </summary>
    private HtmlSplitLayout CurrentLayout =>
        HtmlLayoutIndex == 1 ? HtmlSplitLayout.SingleTabbed : HtmlSplitLayout.SeparateFiles;

    private async Task ExportCsvAsync(CancellationToken ct)
    {
        // Results is checked again beside CanExport, so a direct call with no rows also returns.
        if (_csvExportService == null || Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title      = "Export user access to CSV",
            Filter     = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            FileName   = "user_access"
        };
        // A dismissed dialog ends the export with no status message.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Writes FilteredResults, so rows hidden by FilterText are left out; a filter matching
            // nothing passes an empty list.
            await _csvExportService.WriteAsync(FilteredResults, dialog.FileName, CurrentSplit, ct, MergePermissions);
            // Reached only after a successful write.
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
            _logger.LogError(ex, "CSV export failed.");
        }
    }

    private async Task ExportHtmlAsync(CancellationToken ct)
    {
        if (_htmlExportService == null || Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title      = "Export user access to HTML",
            Filter     = "HTML files (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = "html",
            FileName   = "user_access"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Branding is built only with a branding service; the client logo is null while no
            // tenant is set.
            ReportBranding? branding = null;
            if (_brandingService != null)
                branding = new ReportBranding(await _brandingService.GetMspLogoAsync(), _currentProfile?.ClientLogo);

            await _htmlExportService.WriteAsync(FilteredResults, dialog.FileName, CurrentSplit, CurrentLayout, ct,
                MergePermissions, branding);
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
            _logger.LogError(ex, "HTML export failed.");
        }
    }

    /// <summary>
    /// UseShellExecute hands the path to the shell, which opens it with the app associated with its
    /// extension; a failure here never turns a written export into an error.
    /// </summary>
    private static void OpenFile(string filePath)
    {
        try
        {
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch
        {
            // Opening the file is best-effort
        }
    }
}
