/*
 * Drives a tab that reads site definitions from a chosen CSV file or a bundled example, previews
 * each parsed row with its validation result, and creates the valid sites through the bulk site
 * service. LoadAndPreview is the common step after either import: it fills PreviewRows and narrows
 * _validRows to valid records. RunOperationAsync creates sites from _validRows and keeps the
 * outcome in _lastResult, whose failures drive the export and retry commands while HasFailures is
 * true. OnTenantSwitched provides the profile every run requires and resets all other state.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Windows;

namespace SharepointToolbox.ViewModels.Tabs;

/// <summary>
/// ViewModel for Bulk Sites tab: import CSV of site definitions, preview parsed rows,
/// commit site creation, show success/failure counts,
/// export failures, and retry failed rows.
/// Auth: uses ISessionManager.GetOrCreateContextAsync directly.
/// </summary>
public partial class BulkSitesViewModel : FeatureViewModelBase
{
    private readonly IBulkSiteService _siteService;
    private readonly ICsvValidationService _csvService;
    private readonly ISessionManager _sessionManager;
    private readonly BulkResultCsvExportService _exportService;
    private readonly ILogger<FeatureViewModelBase> _logger;

    /// <summary>
    /// Assigned only in OnTenantSwitched; a run before any switch throws.
    /// </summary>
    private TenantProfile? _currentProfile;
    /// <summary>
    /// The rows a run creates: set from the CSV preview, or narrowed to the failed rows when
    /// retrying.
    /// </summary>
    private List<BulkSiteRow>? _validRows;
    /// <summary>
    /// Failed site rows from the latest run; null when that run had no failures or after a tenant
    /// switch.
    /// </summary>
    private List<BulkSiteRow>? _failedRowsForRetry;
    /// <summary>
    /// Holds the latest summary so its failed items can be exported.
    /// </summary>
    private BulkOperationSummary<BulkSiteRow>? _lastResult;

    [ObservableProperty]
    private string _previewSummary = string.Empty;

    [ObservableProperty]
    private string _resultSummary = string.Empty;

    /// <summary>
    /// Each change to this value makes the generated setter re-query the export and retry commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportFailedCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryFailedCommand))]
    private bool _hasFailures;

    [ObservableProperty]
    private bool _hasPreview;

    private ObservableCollection<CsvValidationRow<BulkSiteRow>> _previewRows = new();
    public ObservableCollection<CsvValidationRow<BulkSiteRow>> PreviewRows
    {
        get => _previewRows;
        // A fresh collection replaces the old one, and the setter's notification lets bindings
        // switch to it.
        private set
        {
            _previewRows = value;
            OnPropertyChanged(nameof(PreviewRows));
        }
    }

    public IRelayCommand ImportCsvCommand { get; }
    public IRelayCommand LoadExampleCommand { get; }
    public IAsyncRelayCommand ExportFailedCommand { get; }
    public IAsyncRelayCommand RetryFailedCommand { get; }

    /// <summary>
    /// Optional confirmation callback; when not set, the operation runs without confirmation.
    /// </summary>
    public Func<string, bool>? ShowConfirmDialog { get; set; }

    public TenantProfile? CurrentProfile => _currentProfile;

    public BulkSitesViewModel(
        IBulkSiteService siteService,
        ICsvValidationService csvService,
        ISessionManager sessionManager,
        BulkResultCsvExportService exportService,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _siteService = siteService;
        _csvService = csvService;
        _sessionManager = sessionManager;
        _exportService = exportService;
        _logger = logger;

        ImportCsvCommand = new RelayCommand(ImportCsv);
        LoadExampleCommand = new RelayCommand(LoadExample);
        // Enabled only while HasFailures is true. Both commands are re-queried whenever
        // HasFailures changes.
        ExportFailedCommand = new AsyncRelayCommand(ExportFailedAsync, () => HasFailures);
        RetryFailedCommand = new AsyncRelayCommand(RetryFailedAsync, () => HasFailures);
    }

    // ---------------------------------------------------------------------------
    // CSV import
    // ---------------------------------------------------------------------------

    private void ImportCsv()
    {
        var dlg = new OpenFileDialog
        {
            Title = TranslationSource.Instance["bulk.csvimport.title"],
            Filter = TranslationSource.Instance["bulk.csvimport.filter"],
        };

        // A cancelled or closed dialog yields null or false, and the existing preview is kept.
        if (dlg.ShowDialog() != true) return;

        // The file stream is disposed on return, so LoadAndPreview has to finish reading it
        // synchronously.
        using var stream = File.OpenRead(dlg.FileName);
        LoadAndPreview(stream);
    }

    private void LoadExample()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The example is located by a case-insensitive match on the end of the resource name,
        // since manifest names include a namespace prefix; the first match is used.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("bulk_create_sites.csv", StringComparison.OrdinalIgnoreCase));

        // A missing resource or a null stream makes the command a silent no-op.
        if (resourceName == null) return;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return;
        LoadAndPreview(stream);
    }

    private void LoadAndPreview(Stream stream)
    {
        var results = _csvService.ParseAndValidateSites(stream);

        PreviewRows = new ObservableCollection<CsvValidationRow<BulkSiteRow>>(results);
        // Invalid rows and rows without a record are dropped. With 12 parsed rows of which 12 are
        // valid, the summary is formatted with 12, 12 and 0.
        _validRows = results
            .Where(r => r.IsValid && r.Record != null)
            .Select(r => r.Record!)
            .ToList();

        var invalidCount = results.Count - _validRows.Count;
        PreviewSummary = string.Format(
            TranslationSource.Instance["bulksites.preview"],
            results.Count,
            _validRows.Count,
            invalidCount);

        // A new preview blanks the last result text and turns off export and retry, although
        // _lastResult and _failedRowsForRetry are not cleared here.
        HasPreview = true;
        ResultSummary = string.Empty;
        HasFailures = false;
    }

    // ---------------------------------------------------------------------------
    // Commit
    // ---------------------------------------------------------------------------

    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        // These checks throw before the confirmation dialog or any service call.
        if (_currentProfile == null)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_tenant"]);

        if (_validRows == null || _validRows.Count == 0)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_valid_rows"]);

        // Confirmation dialog (injectable)
        var confirmMsg = string.Format(
            TranslationSource.Instance["bulk.confirm.message"],
            $"{_validRows.Count} sites will be created");
        // A null callback means no confirmation; a false answer returns without creating sites or
        // changing the result state.
        if (ShowConfirmDialog != null && ShowConfirmDialog(confirmMsg) != true)
            return;

        // The context for the current profile comes from the session manager and observes the
        // run's cancellation token.
        var ctx = await _sessionManager.GetOrCreateContextAsync(_currentProfile, ct);

        // Unlike the member tab, no client id is passed; only the context, rows, progress and
        // token are.
        _lastResult = await _siteService.CreateSitesAsync(ctx, _validRows, progress, ct);

        // The updates run on the application dispatcher so that bound properties change on the UI
        // thread once the service call completes.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            HasFailures = _lastResult.HasFailures;
            // Each failed entry's Item is extracted so that the same rows can be submitted again.
            _failedRowsForRetry = _lastResult.HasFailures
                ? _lastResult.FailedItems.Select(r => r.Item).ToList()
                : null;

            // These calls re-query the commands even when HasFailures was already true and its
            // setter raised no change.
            ExportFailedCommand.NotifyCanExecuteChanged();
            RetryFailedCommand.NotifyCanExecuteChanged();

            // With failures, the message shows success and failure counts (for example 9 and 3);
            // when all succeed, it shows only the total.
            ResultSummary = _lastResult.HasFailures
                ? string.Format(TranslationSource.Instance["bulk.result.success"],
                    _lastResult.SuccessCount, _lastResult.FailedCount)
                : string.Format(TranslationSource.Instance["bulk.result.allsuccess"],
                    _lastResult.TotalCount);
        });
    }

    private async Task RetryFailedAsync()
    {
        if (_failedRowsForRetry == null || _failedRowsForRetry.Count == 0) return;
        // Later runs keep using this failed subset until another CSV is loaded. Setting
        // HasFailures to false disables export and retry during the run.
        _validRows = _failedRowsForRetry;
        HasFailures = false;
        // The retry is launched through RunCommand instead of calling RunOperationAsync itself.
        await RunCommand.ExecuteAsync(null);
    }

    private async Task ExportFailedAsync()
    {
        // This returns immediately when there is no previous run or that run had no failures.
        if (_lastResult == null || !_lastResult.HasFailures) return;

        var dlg = new SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv",
            FileName = "failed_sites.csv",
        };

        if (dlg.ShowDialog() == true)
        {
            // CancellationToken.None is passed, so the export cannot be cancelled once it starts.
            await _exportService.WriteFailedItemsCsvAsync(
                _lastResult.FailedItems.ToList(), dlg.FileName, CancellationToken.None);
        }
    }

    // ---------------------------------------------------------------------------
    // Tenant switch
    // ---------------------------------------------------------------------------

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        // All rows and results are cleared on a tenant change, so nothing previewed for one tenant
        // can be created under another.
        _currentProfile = profile;
        PreviewRows = new ObservableCollection<CsvValidationRow<BulkSiteRow>>();
        _validRows = null;
        _failedRowsForRetry = null;
        _lastResult = null;
        PreviewSummary = string.Empty;
        ResultSummary = string.Empty;
        HasFailures = false;
        HasPreview = false;
    }
}
