/*
 * Runs a tab that deletes old file versions on every globally selected site and then shows, totals
 * and exports the per-file results. The user can narrow the run to libraries chosen through a
 * picker callback that the view supplies; the picker lists the first global site's libraries.
 * RunOperationAsync checks the tenant, the sites and the keep count, may ask for confirmation,
 * then gets a context for each site from the session manager and hands it to the version service.
 * Each site's results are appended to Results. Changes to Results refresh the totals and the
 * export commands, and a tenant or site change clears the library selection.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;

namespace SharepointToolbox.ViewModels.Tabs;

public partial class VersionCleanupViewModel : FeatureViewModelBase
{
    private readonly IVersionCleanupService _versionService;
    private readonly ISessionManager _sessionManager;
    private readonly VersionCleanupHtmlExportService _htmlExportService;
    private readonly IBrandingService _brandingService;
    private readonly ILogger<FeatureViewModelBase> _logger;
    /// <summary>
    /// Set only in OnTenantSwitched. While it is null, picking libraries is disabled and a run
    /// stops with a status message.
    /// </summary>
    private TenantProfile? _currentProfile;

    /// <summary>When true the oldest (first) version is never deleted.</summary>
    [ObservableProperty] private bool _keepFirstVersion;

    /// <summary>
    /// These totals are recomputed by scanning Results on every read. Their change notifications
    /// come from the Results CollectionChanged handler in the constructor.
    /// </summary>
    public long TotalBytesFreed => Results.Sum(r => r.BytesFreed);
    public int TotalVersionsDeleted => Results.Sum(r => r.VersionsDeleted);
    /// <summary>
    /// Counts only results that deleted at least one version, so entries with errors or nothing to
    /// remove are excluded.
    /// </summary>
    public int TotalFilesAffected => Results.Count(r => r.VersionsDeleted > 0);
    public bool HasResults => Results.Count > 0;
    public TenantProfile? CurrentProfile => _currentProfile;

    /// <summary>
    /// Number of newest versions to keep per file. OnKeepLastChanged clamps it so it never stays
    /// negative.
    /// </summary>
    [ObservableProperty] private int _keepLast = 5;

    /// <summary>
    /// When true and ConfirmAction is wired, a run asks the user before deleting anything.
    /// </summary>
    [ObservableProperty] private bool _confirmDelete = true;

    public ObservableCollection<string> SelectedLibraries { get; } = [];
    public ObservableCollection<VersionCleanupResult> Results { get; } = [];

    // Display label for the group box header: "All" / "{n}".
    [ObservableProperty] private string _selectedLibrariesLabel = string.Empty;

    // Library picker wiring — set by the view.
    public Func<string, IReadOnlyCollection<string>, Task<IReadOnlyList<string>?>>? PickLibrariesAsync { get; set; }

    // YES/NO confirmation bridge wired by the view: returns true when the user confirms.
    public Func<string, bool>? ConfirmAction { get; set; }

    public IAsyncRelayCommand SelectLibrariesCommand { get; }
    public IRelayCommand ClearLibrariesCommand { get; }
    public IAsyncRelayCommand ExportCsvCommand { get; }
    public IAsyncRelayCommand ExportHtmlCommand { get; }

    public VersionCleanupViewModel(
        IVersionCleanupService versionService,
        ISessionManager sessionManager,
        VersionCleanupHtmlExportService htmlExportService,
        IBrandingService brandingService,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _versionService = versionService;
        _sessionManager = sessionManager;
        _htmlExportService = htmlExportService;
        _brandingService = brandingService;
        _logger = logger;

        // Picking depends on _currentProfile and GlobalSites, which raise no command notifications
        // themselves, so OnTenantSwitched and OnGlobalSitesChanged call NotifyCanExecuteChanged.
        // Both exports stay disabled until Results has at least one entry.
        SelectLibrariesCommand = new AsyncRelayCommand(SelectLibrariesAsync, CanPickLibraries);
        ClearLibrariesCommand = new RelayCommand(ClearLibraries);
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, () => Results.Count > 0);
        ExportHtmlCommand = new AsyncRelayCommand(ExportHtmlAsync, () => Results.Count > 0);

        // Keep the group box header in sync with the current library selection.
        SelectedLibraries.CollectionChanged += (_, _) => UpdateSelectedLibrariesLabel();

        // Every add or clear on Results re-raises the derived properties and refreshes both export
        // commands.
        Results.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasResults));
            OnPropertyChanged(nameof(TotalBytesFreed));
            OnPropertyChanged(nameof(TotalVersionsDeleted));
            OnPropertyChanged(nameof(TotalFilesAffected));
            ExportCsvCommand.NotifyCanExecuteChanged();
            ExportHtmlCommand.NotifyCanExecuteChanged();
        };

        // Initialize header label (no libraries selected yet).
        UpdateSelectedLibrariesLabel();
    }

    /// <summary>
    /// Assigning 0 re-enters this hook with value 0, which stops the loop. For example, -3 becomes
    /// 0.
    /// </summary>
    partial void OnKeepLastChanged(int value)
    {
        if (value < 0) KeepLast = 0;
    }

    /// <summary>
    /// Results are cleared as well, so the totals and exports never show the previous tenant's
    /// data.
    /// </summary>
    protected override void OnTenantSwitched(TenantProfile profile)
    {
        _currentProfile = profile;
        SelectedLibraries.Clear();   // library selection is site-specific
        Results.Clear();
        OnPropertyChanged(nameof(CurrentProfile));
        SelectLibrariesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only the library selection is cleared here; existing results stay visible.
    /// </summary>
    protected override void OnGlobalSitesChanged(IReadOnlyList<SiteInfo> sites)
    {
        SelectedLibraries.Clear();
        SelectLibrariesCommand.NotifyCanExecuteChanged();
    }

    private bool CanPickLibraries() => _currentProfile is not null && GlobalSites.Count > 0;

    /// <summary>
    /// The current selection is passed in so the picker can show it. A null answer means the picker
    /// was cancelled and leaves the selection untouched. Otherwise the selection is replaced, and
    /// each Add updates the header label.
    /// </summary>
    private async Task SelectLibrariesAsync()
    {
        if (PickLibrariesAsync is null || _currentProfile is null) return;

        // Library list is site-specific: use the first globally selected site only.
        var site = GlobalSites.FirstOrDefault();
        if (site is null)
        {
            StatusMessage = TranslationSource.Instance["err.no_sites_selected"];
            return;
        }

        var selected = await PickLibrariesAsync(site.Url, SelectedLibraries.ToArray());
        if (selected is null) return; // picker cancelled

        SelectedLibraries.Clear();
        foreach (var title in selected) SelectedLibraries.Add(title);
    }

    private void ClearLibraries()
    {
        SelectedLibraries.Clear();
    }

    /// <summary>
    /// An empty selection is labelled as all libraries. Otherwise the "versions.libs.count" format
    /// receives the count as {0}.
    /// </summary>
    private void UpdateSelectedLibrariesLabel()
    {
        SelectedLibrariesLabel = SelectedLibraries.Count == 0
            ? TranslationSource.Instance["versions.libs.all"]
            : string.Format(TranslationSource.Instance["versions.libs.count"], SelectedLibraries.Count);
    }

    /// <summary>
    /// The validation steps return before Results is cleared, so a rejected run leaves the previous
    /// results on screen.
    /// </summary>
    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        if (_currentProfile is null)
        {
            StatusMessage = TranslationSource.Instance["err.no_tenant_connected"];
            return;
        }

        // Sites come exclusively from the global site selection.
        var urls = GlobalSites.Select(s => s.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (urls.Count == 0)
        {
            StatusMessage = TranslationSource.Instance["err.no_sites_selected"];
            return;
        }

        if (KeepLast < 0)
        {
            StatusMessage = TranslationSource.Instance["versions.err.keepLast"];
            return;
        }

        // Confirmation — always prompt when checkbox is checked and a confirm bridge is wired.
        if (ConfirmDelete && ConfirmAction is not null)
        {
            // The format receives KeepLast as {0} and, as {1}, the keep-first text or an empty
            // string.
            var confirmMsg = string.Format(
                TranslationSource.Instance["versions.confirm"],
                KeepLast,
                KeepFirstVersion ? TranslationSource.Instance["versions.confirm.keepFirst"] : string.Empty);
            if (!ConfirmAction(confirmMsg))
                return; // user clicked NO
        }

        // ToList snapshots the selection, so later picker changes do not affect this run. No
        // selected libraries gives an empty list, the case the header labels as all.
        var options = new VersionCleanupOptions(SelectedLibraries.ToList(), KeepLast, KeepFirstVersion);

        // Results is cleared only after confirmation. Progress reports the site index out of the
        // total, for example 2 of 3.
        Results.Clear();
        var siteIdx = 0;
        foreach (var url in urls)
        {
            // Cancellation is checked between sites. Results already added for finished sites stay
            // in the collection.
            ct.ThrowIfCancellationRequested();
            siteIdx++;
            progress.Report(new OperationProgress(siteIdx, urls.Count, $"Cleaning {url}...", false));

            // Each site gets its own profile whose TenantUrl is the site URL with any trailing
            // slash removed, while ClientId and Name come from the current profile. The session
            // manager therefore returns a context for that site.
            var siteProfile = new TenantProfile
            {
                TenantUrl = url.TrimEnd('/'),
                ClientId = _currentProfile.ClientId,
                Name = _currentProfile.Name,
            };

            // Exceptions from either call leave the method and skip the remaining sites.
            var ctx = await _sessionManager.GetOrCreateContextAsync(siteProfile, ct);
            var siteResults = await _versionService.DeleteOldVersionsAsync(ctx, options, progress, ct);

            // Marshal the ObservableCollection mutation back to the UI thread when a dispatcher is
            // available (WPF dispatcher); fall back to direct mutation in background-thread / test
            // scenarios where no dispatcher exists.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
                await dispatcher.InvokeAsync(() =>
                {
                    foreach (var r in siteResults) Results.Add(r);
                });
            else
                foreach (var r in siteResults) Results.Add(r);
        }
    }

    /// <summary>
    /// Writes a header, then one row per result. Counts and bytes are written as they are, and text
    /// fields go through Csv.
    /// </summary>
    private async Task ExportCsvAsync()
    {
        if (Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title = "Export version cleanup results",
            Filter = "CSV files (*.csv)|*.csv",
            DefaultExt = "csv",
            FileName = "version_cleanup"
        };

        // ShowDialog returns a nullable bool, so both cancel and close count as not true.
        if (dialog.ShowDialog() != true) return;

        try
        {
            await using (var writer = new StreamWriter(dialog.FileName))
            {
                await writer.WriteLineAsync(
                    "Site,Library,File,Versions Before,Versions Deleted,Versions Remaining,Bytes Freed,Error");

                foreach (var r in Results)
                {
                    await writer.WriteLineAsync(string.Join(",",
                        Csv(r.SiteUrl),
                        Csv(r.Library),
                        Csv(r.FileServerRelativeUrl),
                        r.VersionsBefore,
                        r.VersionsDeleted,
                        r.VersionsRemaining,
                        r.BytesFreed,
                        Csv(r.Error ?? string.Empty)));
                }
            }
            // The file opens only after the using block has disposed the writer, so its content is
            // fully flushed.
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
            _logger.LogError(ex, "Version cleanup CSV export failed.");
        }
    }

    private async Task ExportHtmlAsync()
    {
        if (Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title = "Export version cleanup results to HTML",
            Filter = "HTML files (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = "html",
            FileName = "version_cleanup"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // The client logo is null when no profile is connected. Both logos are passed together
            // as the report branding.
            var mspLogo = await _brandingService.GetMspLogoAsync();
            var clientLogo = _currentProfile?.ClientLogo;
            var branding = new ReportBranding(mspLogo, clientLogo);
            // CancellationToken.None means the HTML export cannot be cancelled once it starts.
            await _htmlExportService.WriteAsync(Results, dialog.FileName,
                CancellationToken.None, branding);
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Export failed: {ex.Message}";
            _logger.LogError(ex, "Version cleanup HTML export failed.");
        }
    }

    /// <summary>
    /// UseShellExecute hands the path to the shell, which opens it with the default application.
    /// Any failure is swallowed, so the export still counts as done.
    /// </summary>
    private static void OpenFile(string filePath)
    {
        try { Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true }); }
        catch (Exception) { /* best-effort only */ }
    }

    /// <summary>
    /// Fields containing a comma, quote or newline are wrapped in quotes with inner quotes doubled,
    /// so a"b,c becomes "a""b,c". Null or empty values become an empty field.
    /// </summary>
    private static string Csv(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
    }
}
