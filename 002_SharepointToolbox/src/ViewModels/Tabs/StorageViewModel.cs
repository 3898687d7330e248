/*
 * Scans the storage of every non-blank URL in the global site list with one per-site context each.
 * It gathers a flat node list for the grid and per-extension file-type totals merged across the
 * sites. RunOperationAsync assigns Results and FileTypeMetrics: the Results setter re-evaluates
 * both export commands, and the FileTypeMetrics setter rebuilds the pie and bar series through
 * UpdateCharts. A run needs a profile first, from OnTenantSwitched or SetCurrentProfile. The CSV
 * and HTML exports read the current Results and FileTypeMetrics, plus the split and layout choices
 * that CurrentSplit and CurrentLayout map from the two index properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;

namespace SharepointToolbox.ViewModels.Tabs;

public partial class StorageViewModel : FeatureViewModelBase
{
    private readonly IStorageService _storageService;
    private readonly ISessionManager _sessionManager;
    /// <summary>
    /// The export and branding services are nullable because the internal constructor leaves them
    /// unset.
    /// </summary>
    private readonly StorageCsvExportService? _csvExportService;
    private readonly StorageHtmlExportService? _htmlExportService;
    private readonly IBrandingService? _brandingService;
    private readonly ILogger<FeatureViewModelBase> _logger;
    /// <summary>
    /// Set by OnTenantSwitched or SetCurrentProfile; a run without it only sets a status message.
    /// </summary>
    private TenantProfile? _currentProfile;

    // Scan options, mapped one to one onto StorageScanOptions (same defaults).
    [ObservableProperty] private bool _perLibrary = true;
    [ObservableProperty] private bool _includeSubsites;
    /// <summary>
    /// Passed unchanged into StorageScanOptions; this class gives the value no meaning of its own.
    /// </summary>
    [ObservableProperty] private int _folderDepth;
    [ObservableProperty] private bool _includeHiddenLibraries = true;
    [ObservableProperty] private bool _includePreservationHold = true;
    [ObservableProperty] private bool _includeListAttachments = true;
    [ObservableProperty] private bool _includeRecycleBin = true;

    /// <summary>
    /// Read only through CurrentSplit and CurrentLayout when an export runs.
    /// </summary>
    [ObservableProperty] private int _splitModeIndex;
    [ObservableProperty] private int _htmlLayoutIndex;

    /// <summary>Donut slices have an inner radius of 50; plain pie slices have none.</summary>
    [ObservableProperty] private bool _isDonutChart = true;

    /// <summary>
    /// Generated hook for the property change; toggling it rebuilds the pie series with the other
    /// inner radius.
    /// </summary>
    partial void OnIsDonutChartChanged(bool value) => UpdateCharts();

    private ObservableCollection<StorageNode> _results = new();

    /// <summary>The storage tree, flattened: each node is followed by its children.</summary>
    public ObservableCollection<StorageNode> Results
    {
        get => _results;
        private set
        {
            _results = value;
            OnPropertyChanged(nameof(Results));
            // CanExport reads Results.Count, so the export commands are re-evaluated here.
            ExportCsvCommand.NotifyCanExecuteChanged();
            ExportHtmlCommand.NotifyCanExecuteChanged();
        }
    }

    private ObservableCollection<FileTypeMetric> _fileTypeMetrics = new();

    /// <summary>Totals per file type over the scanned sites; assigning it rebuilds the charts.</summary>
    public ObservableCollection<FileTypeMetric> FileTypeMetrics
    {
        get => _fileTypeMetrics;
        // Unlike Results, this setter is public, so UpdateCharts must not rely on the incoming
        // list being sorted.
        set
        {
            _fileTypeMetrics = value;
            OnPropertyChanged(nameof(FileTypeMetrics));
            UpdateCharts();
        }
    }

    /// <summary>
    /// No setter backs this, so UpdateCharts raises its change after each rebuild.
    /// </summary>
    public bool HasChartData => FileTypeMetrics.Count > 0;

    /// <summary>
    /// The chart fields start empty, so bindings never see null before the first scan.
    /// </summary>
    private IEnumerable<ISeries> _pieChartSeries = [];
    private IEnumerable<ISeries> _barChartSeries = [];
    private Axis[] _barXAxes = [];
    private Axis[] _barYAxes = [];

    /// <summary>
    /// SetProperty only notifies when the reference changes; UpdateCharts always assigns new
    /// instances, so each rebuild notifies.
    /// </summary>
    public IEnumerable<ISeries> PieChartSeries { get => _pieChartSeries; private set => SetProperty(ref _pieChartSeries, value); }
    public IEnumerable<ISeries> BarChartSeries { get => _barChartSeries; private set => SetProperty(ref _barChartSeries, value); }
    public Axis[] BarXAxes { get => _barXAxes; private set => SetProperty(ref _barXAxes, value); }
    public Axis[] BarYAxes { get => _barYAxes; private set => SetProperty(ref _barYAxes, value); }

    public IAsyncRelayCommand ExportCsvCommand { get; }
    public IAsyncRelayCommand ExportHtmlCommand { get; }

    public StorageViewModel(
        IStorageService storageService,
        ISessionManager sessionManager,
        StorageCsvExportService csvExportService,
        StorageHtmlExportService htmlExportService,
        IBrandingService brandingService,
        ILogger<FeatureViewModelBase> logger)
        : this(storageService, sessionManager, logger, brandingService)
    {
        // The readonly fields can still be assigned here after the chained constructor has run.
        _csvExportService = csvExportService;
        _htmlExportService = htmlExportService;
    }

    /// <summary>
    /// Used by tests. Export services are null, so the export commands do nothing.
    /// </summary>
    internal StorageViewModel(
        IStorageService storageService,
        ISessionManager sessionManager,
        ILogger<FeatureViewModelBase> logger,
        IBrandingService? brandingService = null)
        : base(logger)
    {
        _storageService = storageService;
        _sessionManager = sessionManager;
        _brandingService = brandingService;
        _logger = logger;
        // These commands must exist before Results is assigned through its setter, which calls
        // NotifyCanExecuteChanged on them.
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, CanExport);
        ExportHtmlCommand = new AsyncRelayCommand(ExportHtmlAsync, CanExport);
    }

    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        // Here a missing profile ends the run with a status message instead of an exception.
        if (_currentProfile is null)
        {
            StatusMessage = TranslationSource.Instance["err.no_tenant_connected"];
            return;
        }

        // Blank URLs are dropped but duplicates are kept, so a site listed twice is scanned twice
        // and its sizes count twice in the merged totals.
        var urls = GlobalSites.Select(s => s.Url).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (urls.Count == 0)
        {
            StatusMessage = TranslationSource.Instance["err.no_sites_selected"];
            return;
        }

        var options = new StorageScanOptions(
            PerLibrary: PerLibrary,
            IncludeSubsites: IncludeSubsites,
            FolderDepth: FolderDepth,
            IncludeHiddenLibraries: IncludeHiddenLibraries,
            IncludePreservationHold: IncludePreservationHold,
            IncludeListAttachments: IncludeListAttachments,
            IncludeRecycleBin: IncludeRecycleBin);

        var nodes = new List<StorageNode>();
        var metrics = new List<FileTypeMetric>();
        for (int i = 0; i < urls.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported before each site; for 3 sites it reports 0/3, 1/3 and 2/3, and
            // never 3/3 from here.
            progress.Report(new OperationProgress(i, urls.Count, $"Scanning {urls[i]}..."));

            // Each site gets its own profile whose TenantUrl is that site, as in the other tabs.
            var perSiteProfile = new TenantProfile
            {
                TenantUrl = urls[i].TrimEnd('/'),
                ClientId = _currentProfile.ClientId,
                Name = _currentProfile.Name,
            };
            var ctx = await _sessionManager.GetOrCreateContextAsync(perSiteProfile, ct);
            // Each site's tree is flattened and appended in site order, so the grid lists the
            // sites one after another.
            nodes.AddRange(Flatten(await _storageService.CollectStorageAsync(ctx, options, progress, ct)));
            // The same context, progress and token serve both collection calls for the site.
            metrics.AddRange(await _storageService.CollectFileTypeMetricsAsync(ctx, progress, ct));
        }

        // The sites' file types are summed per extension, largest first.
        var merged = metrics
            .GroupBy(m => m.Extension, StringComparer.OrdinalIgnoreCase)
            .Select(g => new FileTypeMetric(g.Key, g.Sum(m => m.TotalSizeBytes), g.Sum(m => m.FileCount)))
            .OrderByDescending(m => m.TotalSizeBytes)
            .ToList();

        // Results and the charts are replaced on the UI thread when there is one.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a WPF application, as in tests, the properties are assigned on the current
        // thread.
        if (dispatcher is not null)
        {
            await dispatcher.InvokeAsync(() =>
            {
                // Results is assigned before FileTypeMetrics, and the second assignment rebuilds
                // the charts.
                Results = new ObservableCollection<StorageNode>(nodes);
                FileTypeMetrics = new ObservableCollection<FileTypeMetric>(merged);
            });
        }
        else
        {
            Results = new ObservableCollection<StorageNode>(nodes);
            FileTypeMetrics = new ObservableCollection<FileTypeMetric>(merged);
        }
    }

    /// <summary>Depth first, so the grid and the exports show each folder under its parent.</summary>
    internal static IEnumerable<StorageNode> Flatten(IEnumerable<StorageNode> nodes) =>
        nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    /// <summary>
    /// The fresh empty collections go through both setters, so the export commands turn off and the
    /// charts empty out.
    /// </summary>
    protected override void OnTenantSwitched(TenantProfile profile)
    {
        _currentProfile = profile;
        // Results, metrics and charts of the previous tenant are cleared.
        Results = new ObservableCollection<StorageNode>();
        FileTypeMetrics = new ObservableCollection<FileTypeMetric>();
    }

    /// <summary>
    /// Unlike OnTenantSwitched, this keeps the current results and charts.
    /// </summary>
    internal void SetCurrentProfile(TenantProfile profile) => _currentProfile = profile;

    /// <summary>
    /// The ten largest file types each get a slice and a bar; the rest are summed into "OTHER".
    /// </summary>
    private void UpdateCharts()
    {
        // Sorted again here because the metrics may come from the public setter unsorted.
        var ordered = FileTypeMetrics.OrderByDescending(m => m.TotalSizeBytes).ToList();
        // For example, 13 file types give 10 labelled entries plus "OTHER" holding the sum of the
        // last 3; with exactly 10 there is no "OTHER".
        var shown = ordered.Take(10).Select(m => (Label: m.DisplayLabel, Size: m.TotalSizeBytes)).ToList();
        if (ordered.Count > 10)
            shown.Add(("OTHER", ordered.Skip(10).Sum(m => m.TotalSizeBytes)));

        // Pie values are in MB, as bytes divided by 1048576 and rounded to 2 places; for example,
        // 1,572,864 bytes becomes 1.5.
        PieChartSeries = shown
            .Select(s => new PieSeries<double>
            {
                Name = s.Label,
                Values = new[] { Math.Round(s.Size / 1048576.0, 2) },
                InnerRadius = IsDonutChart ? 50 : 0,
            })
            .ToList<ISeries>();

        // With no metrics the bar chart and both axes are emptied; the pie list is already empty
        // from the select above.
        if (shown.Count == 0)
        {
            BarChartSeries = [];
            BarXAxes = [];
            BarYAxes = [];
        }
        else
        {
            // Bar values stay in bytes, and the Y labeler turns them into MB with one decimal; for
            // example, 3,145,728 becomes "3.0 MB".
            BarChartSeries = new ISeries[]
            {
                new ColumnSeries<long> { Name = TranslationSource.Instance["report.col.size"], Values = shown.Select(s => s.Size).ToArray() }
            };
            // The labels follow the same order as the column values, so each label sits under its
            // own bar.
            BarXAxes = [new Axis { Labels = shown.Select(s => s.Label).ToArray() }];
            BarYAxes = [new Axis { Labeler = v => $"{v / 1048576.0:F1} MB" }];
        }
        OnPropertyChanged(nameof(HasChartData));
    }

    /// <summary>
    /// Shared by both export commands; it is re-evaluated whenever Results is assigned.
    /// </summary>
    private bool CanExport() => Results.Count > 0;

    private async Task ExportCsvAsync()
    {
        // Returns quietly when the service was not supplied or there is nothing to export.
        if (_csvExportService is null || Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title = "Export storage metrics to CSV",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = "csv",
            FileName = "storage_metrics"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // CancellationToken.None keeps the export apart from the scan's cancel.
            await _csvExportService.WriteAsync(Results, FileTypeMetrics, dialog.FileName, CurrentSplit, CancellationToken.None);
            // The file is opened only after the write finishes; a failed write goes to the catch
            // and nothing is opened.
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            // The exception message is shown as is, after a fixed prefix that is not localized.
            StatusMessage = "Export failed: " + ex.Message;
            _logger.LogError(ex, "CSV export failed.");
        }
    }

    private async Task ExportHtmlAsync()
    {
        if (_htmlExportService is null || Results.Count == 0) return;

        var dialog = new SaveFileDialog
        {
            Title = "Export storage metrics to HTML",
            Filter = "HTML files (*.html)|*.html|All files (*.*)|*.*",
            DefaultExt = "html",
            FileName = "storage_metrics"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            ReportBranding? branding = null;
            // Branding is built only when a branding service exists; the client logo is null when
            // no profile is set.
            if (_brandingService is not null)
                branding = new ReportBranding(await _brandingService.GetMspLogoAsync(), _currentProfile?.ClientLogo);
            await _htmlExportService.WriteAsync(Results, FileTypeMetrics, dialog.FileName, CurrentSplit, CurrentLayout,
                CancellationToken.None, branding);
            OpenFile(dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
            _logger.LogError(ex, "HTML export failed.");
        }
    }

    /// <summary>Index 1 splits the report per site; any other index writes one report.</summary>
    private ReportSplitMode CurrentSplit =>
        SplitModeIndex == 1 ? ReportSplitMode.BySite : ReportSplitMode.Single;

    /// <summary>Index 1 puts the per-site reports into one tabbed file.</summary>
    private HtmlSplitLayout CurrentLayout =>
        HtmlLayoutIndex == 1 ? HtmlSplitLayout.SingleTabbed : HtmlSplitLayout.SeparateFiles;

    /// <summary>
    /// UseShellExecute lets the shell open the file with the app associated with its extension.
    /// </summary>
    private static void OpenFile(string filePath)
    {
        try
        {
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch
        {
            // Opening the file is best-effort; the export already succeeded.
        }
    }
}
