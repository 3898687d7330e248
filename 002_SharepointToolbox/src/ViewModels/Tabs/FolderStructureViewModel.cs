/*
 * Loads a folder-level CSV, either picked from disk or taken from an embedded example, and
 * validates it through the CSV service. It previews the rows, then creates the valid ones as
 * folders in the named library of the entered site. ImportCsv and LoadExample both feed
 * LoadAndPreview, which fills PreviewRows and the pending _validRows that RunOperationAsync later
 * sends to the folder service. A commit needs a profile from OnTenantSwitched and a non-empty
 * preview first. Its summary is kept in _lastResult, which ExportFailedAsync writes out as a CSV
 * of failed items.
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
using Serilog;
using System.Windows;

namespace SharepointToolbox.ViewModels.Tabs;

/// <summary>
/// ViewModel for Folder Structure tab: import CSV of folder levels, preview parsed rows,
/// create the folders in a library of the given site, show success/failure counts and
/// export failures.
/// Auth: uses ISessionManager.GetOrCreateContextAsync with the site URL.
/// </summary>
public partial class FolderStructureViewModel : FeatureViewModelBase
{
    private readonly IFolderStructureService _folderService;
    private readonly ICsvValidationService _csvService;
    private readonly ISessionManager _sessionManager;
    private readonly BulkResultCsvExportService _exportService;
    private readonly ILogger<FeatureViewModelBase> _logger;

    /// <summary>
    /// Set only by OnTenantSwitched; the commit throws while it is still null.
    /// </summary>
    private TenantProfile? _currentProfile;
    /// <summary>
    /// Valid preview rows the next commit creates. Null before any preview and after a tenant
    /// switch.
    /// </summary>
    private List<FolderStructureRow>? _validRows;
    /// <summary>
    /// Only the next commit replaces this; a new preview or a tenant switch leaves it as it was.
    /// </summary>
    private BulkOperationSummary<string>? _lastResult;

    [ObservableProperty]
    private string _siteUrl = string.Empty;

    [ObservableProperty]
    private string _libraryTitle = string.Empty;

    [ObservableProperty]
    private string _previewSummary = string.Empty;

    [ObservableProperty]
    private string _resultSummary = string.Empty;

    [ObservableProperty]
    private bool _hasFailures;

    [ObservableProperty]
    private bool _hasPreview;

    private ObservableCollection<CsvValidationRow<FolderStructureRow>> _previewRows = new();
    public ObservableCollection<CsvValidationRow<FolderStructureRow>> PreviewRows
    {
        get => _previewRows;
        // The collection is replaced whole on each preview and tenant switch rather than edited,
        // so the change is raised by hand here.
        private set
        {
            _previewRows = value;
            OnPropertyChanged(nameof(PreviewRows));
        }
    }

    public IRelayCommand ImportCsvCommand { get; }
    public IRelayCommand LoadExampleCommand { get; }
    public IAsyncRelayCommand ExportFailedCommand { get; }

    /// <summary>
    /// Optional confirmation callback; when not set, the operation runs without confirmation.
    /// </summary>
    public Func<string, bool>? ShowConfirmDialog { get; set; }

    public TenantProfile? CurrentProfile => _currentProfile;

    public FolderStructureViewModel(
        IFolderStructureService folderService,
        ICsvValidationService csvService,
        ISessionManager sessionManager,
        BulkResultCsvExportService exportService,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _folderService = folderService;
        _csvService = csvService;
        _sessionManager = sessionManager;
        _exportService = exportService;
        _logger = logger;

        ImportCsvCommand = new RelayCommand(ImportCsv);
        LoadExampleCommand = new RelayCommand(LoadExample);
        // Enabled only while HasFailures is true; the commit re-queries it after setting
        // HasFailures.
        ExportFailedCommand = new AsyncRelayCommand(ExportFailedAsync, () => HasFailures);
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

        // ShowDialog returns a nullable bool; only an explicit true goes on, so cancelling or
        // closing the dialog changes nothing.
        if (dlg.ShowDialog() != true) return;

        // The stream is disposed when ImportCsv returns, which is after LoadAndPreview has parsed
        // it.
        using var stream = File.OpenRead(dlg.FileName);
        LoadAndPreview(stream);
    }

    private void LoadExample()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Manifest names carry a namespace prefix, so the match is by suffix, ignoring case.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("folder_structure.csv", StringComparison.OrdinalIgnoreCase));

        // Without an embedded example the current preview stays unchanged.
        if (resourceName == null) return;

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return;
        LoadAndPreview(stream);
    }

    private void LoadAndPreview(Stream stream)
    {
        var results = _csvService.ParseAndValidateFolders(stream);

        PreviewRows = new ObservableCollection<CsvValidationRow<FolderStructureRow>>(results);
        // Only rows that passed validation and have a record are committed.
        _validRows = results
            .Where(r => r.IsValid && r.Record != null)
            .Select(r => r.Record!)
            .ToList();

        // A row marked valid but lacking a record also counts as invalid; for example, 12 parsed
        // rows with 9 valid records give 3 invalid.
        var invalidCount = results.Count - _validRows.Count;
        // Format arguments are, in order, total rows, valid rows and invalid rows.
        PreviewSummary = string.Format(
            TranslationSource.Instance["folderstruct.preview.summary"],
            results.Count,
            _validRows.Count,
            invalidCount);

        // A new preview drops the previous commit's summary and failure flag.
        HasPreview = true;
        ResultSummary = string.Empty;
        HasFailures = false;
    }

    // ---------------------------------------------------------------------------
    // Commit
    // ---------------------------------------------------------------------------

    protected override async Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        // Both guards run before any site is contacted.
        if (_currentProfile == null)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_tenant"]);

        if (_validRows == null || _validRows.Count == 0)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_valid_rows"]);

        // Confirmation dialog (injectable)
        var confirmMsg = string.Format(
            TranslationSource.Instance["bulk.confirm.message"],
            $"{_validRows.Count} folder rows will be created in {LibraryTitle}");
        // With no dialog set, the commit runs unasked; with one, anything but true returns quietly
        // without an error or a result.
        if (ShowConfirmDialog != null && ShowConfirmDialog(confirmMsg) != true)
            return;

        // The folders go to the given site, signed in with the current profile's app.
        var siteProfile = new TenantProfile
        {
            Name = _currentProfile.Name,
            TenantUrl = SiteUrl,
            ClientId = _currentProfile.ClientId
        };
        // SiteUrl is used as typed, without trimming.
        var ctx = await _sessionManager.GetOrCreateContextAsync(siteProfile, ct);

        // The folder service reports through the same progress and token, and its summary replaces
        // the previous result.
        _lastResult = await _folderService.CreateFoldersAsync(ctx, LibraryTitle, _validRows, progress, ct);

        // The properties are set through the dispatcher because the code after the awaits may not
        // run on the UI thread.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            HasFailures = _lastResult.HasFailures;
            // HasFailures is set first, since the command's CanExecute reads it.
            ExportFailedCommand.NotifyCanExecuteChanged();

            // With failures, the success and failed counts are shown; for example, 10 rows with 2
            // failures show 8 and 2. Otherwise only the total is shown.
            ResultSummary = _lastResult.HasFailures
                ? string.Format(TranslationSource.Instance["bulk.result.success"],
                    _lastResult.SuccessCount, _lastResult.FailedCount)
                : string.Format(TranslationSource.Instance["bulk.result.allsuccess"],
                    _lastResult.TotalCount);
        });
    }

    private async Task ExportFailedAsync()
    {
        // Nothing is written before a commit or when every row succeeded.
        if (_lastResult == null || !_lastResult.HasFailures) return;

        var dlg = new SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv",
            FileName = "failed_folders.csv",
        };

        if (dlg.ShowDialog() == true)
        {
            // The failed items are copied to a list, and the write uses CancellationToken.None, so
            // the tab's cancel cannot stop it.
            await _exportService.WriteFailedItemsCsvAsync(
                _lastResult.FailedItems.ToList(), dlg.FileName, CancellationToken.None);
            // This goes through the static Serilog logger, not the injected _logger.
            Log.Information("Exported failed folder paths to {Path}", dlg.FileName);
        }
    }

    // ---------------------------------------------------------------------------
    // Tenant switch
    // ---------------------------------------------------------------------------

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        // Clears the preview and pending rows, so folders loaded under one tenant are never
        // created in another.
        _currentProfile = profile;
        // A new empty collection goes through the setter, so the grid is notified.
        PreviewRows = new ObservableCollection<CsvValidationRow<FolderStructureRow>>();
        // With this null, a commit after the switch throws until a new preview is loaded.
        _validRows = null;
        PreviewSummary = string.Empty;
        ResultSummary = string.Empty;
        HasFailures = false;
        HasPreview = false;
    }
}
