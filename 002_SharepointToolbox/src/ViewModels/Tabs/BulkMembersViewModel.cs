/*
 * Drives a tab that loads member assignments from a user-chosen CSV file or an embedded example,
 * shows every parsed row with its validation outcome, and on a run adds the valid rows through the
 * bulk member service. Both import paths feed LoadAndPreview, which fills PreviewRows and keeps
 * only valid records in _validRows. RunOperationAsync sends those rows and stores the outcome in
 * _lastResult, whose failed rows then feed the export and retry commands. Those two commands are
 * enabled only while HasFailures is true. A tenant switch supplies the profile a run needs and
 * wipes all preview and result state.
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
/// ViewModel for Bulk Members tab: import CSV of member assignments, preview parsed rows,
/// commit adds, show success/failure counts, export failures,
/// and retry failed rows.
/// Auth: uses ISessionManager.GetOrCreateContextAsync directly.
/// </summary>
public partial class BulkMembersViewModel : FeatureViewModelBase
{
    private readonly IBulkMemberService _memberService;
    private readonly ICsvValidationService _csvService;
    private readonly ISessionManager _sessionManager;
    private readonly BulkResultCsvExportService _exportService;
    private readonly ILogger<FeatureViewModelBase> _logger;

    /// <summary>
    /// Set only by OnTenantSwitched; until it is called, every run throws.
    /// </summary>
    private TenantProfile? _currentProfile;
    /// <summary>
    /// Rows the next run will send: filled by LoadAndPreview and replaced by the failed subset on
    /// retry.
    /// </summary>
    private List<BulkMemberRow>? _validRows;
    /// <summary>
    /// Items taken from the last run's failed results; null after a run with no failures or after a
    /// tenant switch.
    /// </summary>
    private List<BulkMemberRow>? _failedRowsForRetry;
    /// <summary>
    /// Kept so ExportFailedAsync can write out the failures of the most recent run.
    /// </summary>
    private BulkOperationSummary<BulkMemberRow>? _lastResult;

    [ObservableProperty]
    private string _previewSummary = string.Empty;

    [ObservableProperty]
    private string _resultSummary = string.Empty;

    /// <summary>
    /// The generated setter re-evaluates the export and retry commands whenever this value changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportFailedCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryFailedCommand))]
    private bool _hasFailures;

    [ObservableProperty]
    private bool _hasPreview;

    private ObservableCollection<CsvValidationRow<BulkMemberRow>> _previewRows = new();
    public ObservableCollection<CsvValidationRow<BulkMemberRow>> PreviewRows
    {
        get => _previewRows;
        // The whole collection is swapped rather than cleared, so the setter raises a change
        // notification and bindings pick up the new instance.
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

    public BulkMembersViewModel(
        IBulkMemberService memberService,
        ICsvValidationService csvService,
        ISessionManager sessionManager,
        BulkResultCsvExportService exportService,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _memberService = memberService;
        _csvService = csvService;
        _sessionManager = sessionManager;
        _exportService = exportService;
        _logger = logger;

        ImportCsvCommand = new RelayCommand(ImportCsv);
        LoadExampleCommand = new RelayCommand(LoadExample);
        // Both commands are enabled only while HasFailures is true, and are re-queried whenever
        // it changes.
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

        // ShowDialog returns null or false when the user cancels, and the current preview is then
        // left as it is.
        if (dlg.ShowDialog() != true) return;

        // The stream is disposed when this method returns, so parsing has to complete inside
        // LoadAndPreview.
        using var stream = File.OpenRead(dlg.FileName);
        LoadAndPreview(stream);
    }

    private void LoadExample()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Manifest resource names carry a namespace prefix, so the example is found by a
        // case-insensitive suffix match, and the first match wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("bulk_add_members.csv", StringComparison.OrdinalIgnoreCase));

        // If there is no matching resource or no stream, the command does nothing and the preview
        // stays unchanged.
        if (resourceName == null) return;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return;
        LoadAndPreview(stream);
    }

    private void LoadAndPreview(Stream stream)
    {
        var results = _csvService.ParseAndValidateMembers(stream);

        PreviewRows = new ObservableCollection<CsvValidationRow<BulkMemberRow>>(results);
        // Only rows that validated and produced a record are kept for the run. For example, 10
        // parsed rows with 3 invalid give a summary formatted with 10, 7 and 3.
        _validRows = results
            .Where(r => r.IsValid && r.Record != null)
            .Select(r => r.Record!)
            .ToList();

        var invalidCount = results.Count - _validRows.Count;
        PreviewSummary = string.Format(
            TranslationSource.Instance["bulkmembers.preview"],
            results.Count,
            _validRows.Count,
            invalidCount);

        // Loading new rows clears the previous result text and disables export and retry, while
        // _lastResult and _failedRowsForRetry keep their earlier values.
        HasPreview = true;
        ResultSummary = string.Empty;
        HasFailures = false;
    }

    // ---------------------------------------------------------------------------
    // Commit
    // ---------------------------------------------------------------------------

    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        // Both guards throw before any dialog or service call, so a run with no tenant or no valid
        // rows never reaches the member service.
        if (_currentProfile == null)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_tenant"]);

        if (_validRows == null || _validRows.Count == 0)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_valid_rows"]);

        // Confirmation dialog (injectable)
        var confirmMsg = string.Format(
            TranslationSource.Instance["bulk.confirm.message"],
            $"{_validRows.Count} members will be added");
        // With no callback the run proceeds unconfirmed; a callback returning false ends the run
        // quietly and leaves the result state untouched.
        if (ShowConfirmDialog != null && ShowConfirmDialog(confirmMsg) != true)
            return;

        var ctx = await _sessionManager.GetOrCreateContextAsync(_currentProfile, ct);

        _lastResult = await _memberService.AddMembersAsync(
            ctx, _currentProfile.ClientId, _validRows, progress, ct);

        // The result properties are set through the application dispatcher, so bound values change
        // on the UI thread after the awaited service call.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            HasFailures = _lastResult.HasFailures;
            // Only each failed entry's Item is kept, giving plain rows that can be sent again on
            // retry.
            _failedRowsForRetry = _lastResult.HasFailures
                ? _lastResult.FailedItems.Select(r => r.Item).ToList()
                : null;

            // The explicit re-query covers the case where HasFailures keeps its value, in which
            // the generated setter raises nothing.
            ExportFailedCommand.NotifyCanExecuteChanged();
            RetryFailedCommand.NotifyCanExecuteChanged();

            // With failures, the message takes the success and failure counts (for example 8 and
            // 2); otherwise it takes only the total count.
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
        // Retry narrows _validRows to the failed rows, so later runs also send only that subset
        // until a new CSV is loaded. Clearing HasFailures disables export and retry while the
        // retry runs.
        _validRows = _failedRowsForRetry;
        HasFailures = false;
        // Retry is started through RunCommand rather than by calling RunOperationAsync directly.
        await RunCommand.ExecuteAsync(null);
    }

    private async Task ExportFailedAsync()
    {
        // Nothing is exported unless the last run recorded failures.
        if (_lastResult == null || !_lastResult.HasFailures) return;

        var dlg = new SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv",
            FileName = "failed_members.csv",
        };

        if (dlg.ShowDialog() == true)
        {
            // The export is written with CancellationToken.None, so it cannot be cancelled from
            // this tab.
            await _exportService.WriteFailedItemsCsvAsync(
                _lastResult.FailedItems.ToList(), dlg.FileName, CancellationToken.None);
            Log.Information("Exported failed member rows to {Path}", dlg.FileName);
        }
    }

    // ---------------------------------------------------------------------------
    // Tenant switch
    // ---------------------------------------------------------------------------

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        // Switching tenant discards every row and result, so rows loaded under one tenant are
        // never sent against another, and the tab returns to its empty state.
        _currentProfile = profile;
        PreviewRows = new ObservableCollection<CsvValidationRow<BulkMemberRow>>();
        _validRows = null;
        _failedRowsForRetry = null;
        _lastResult = null;
        PreviewSummary = string.Empty;
        ResultSummary = string.Empty;
        HasFailures = false;
        HasPreview = false;
    }
}
