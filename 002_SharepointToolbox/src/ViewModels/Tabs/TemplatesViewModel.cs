using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;

namespace SharepointToolbox.ViewModels.Tabs;

/// <summary>
/// ViewModel for the Templates tab: capture a site into a named template (saved by
/// TemplateRepository), list, rename and delete templates, and apply one to create a new site.
/// Auth: uses ISessionManager.GetOrCreateContextAsync directly.
/// </summary>
public partial class TemplatesViewModel : FeatureViewModelBase
{
    private readonly ITemplateService _templateService;
    private readonly TemplateRepository _templateRepository;
    private readonly ISessionManager _sessionManager;

    private TenantProfile? _currentProfile;
    /// <summary>
    /// The job the next RunCommand runs (capture, apply, rename or delete), so each gets the
    /// common progress, cancel and error handling.
    /// </summary>
    private Func<CancellationToken, IProgress<OperationProgress>, Task>? _operation;

    [ObservableProperty]
    private ObservableCollection<SiteTemplate> _templates = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private SiteTemplate? _selectedTemplate;

    // Capture inputs -- every option defaults to on, as in SiteTemplateOptions
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CaptureCommand))]
    private string _sourceSiteUrl = string.Empty;

    // Leave empty to keep the captured site's title as the template name.
    [ObservableProperty]
    private string _templateName = string.Empty;

    [ObservableProperty]
    private bool _captureLibraries = true;

    [ObservableProperty]
    private bool _captureFolders = true;

    [ObservableProperty]
    private bool _capturePermissionGroups = true;

    [ObservableProperty]
    private bool _captureLogo = true;

    [ObservableProperty]
    private bool _captureSettings = true;

    // Apply inputs
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string _newSiteTitle = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string _newSiteAlias = string.Empty;

    /// <summary>URL of the site the last apply created.</summary>
    [ObservableProperty]
    private string _appliedSiteUrl = string.Empty;

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand CaptureCommand { get; }
    public IAsyncRelayCommand ApplyCommand { get; }
    public IAsyncRelayCommand RenameCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Asks for a template's new name (given the current one); returns null when cancelled.
    /// Without it, rename does nothing.
    /// </summary>
    public Func<string, string?>? RenameDialogFactory { get; set; }

    public TemplatesViewModel(
        ITemplateService templateService,
        TemplateRepository templateRepository,
        ISessionManager sessionManager,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _templateService = templateService;
        _templateRepository = templateRepository;
        _sessionManager = sessionManager;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        CaptureCommand = new AsyncRelayCommand(() => RunAsync(CaptureAsync),
            () => !string.IsNullOrWhiteSpace(SourceSiteUrl));
        ApplyCommand = new AsyncRelayCommand(() => RunAsync(ApplyAsync),
            () => SelectedTemplate != null && !string.IsNullOrWhiteSpace(NewSiteTitle) && !string.IsNullOrWhiteSpace(NewSiteAlias));
        RenameCommand = new AsyncRelayCommand(RenameAsync, () => SelectedTemplate != null);
        DeleteCommand = new AsyncRelayCommand(() => RunAsync(DeleteAsync), () => SelectedTemplate != null);
    }

    protected override Task RunOperationAsync(CancellationToken ct, IProgress<OperationProgress> progress)
        => _operation?.Invoke(ct, progress) ?? Task.CompletedTask;

    private Task RunAsync(Func<CancellationToken, IProgress<OperationProgress>, Task> operation)
    {
        _operation = operation;
        return RunCommand.ExecuteAsync(null);
    }

    // ---------------------------------------------------------------------------
    // List
    // ---------------------------------------------------------------------------

    private async Task RefreshAsync()
    {
        // Newest capture first; corrupt files are skipped by the repository.
        Templates = new ObservableCollection<SiteTemplate>(await _templateRepository.GetAllAsync());
    }

    // ---------------------------------------------------------------------------
    // Capture
    // ---------------------------------------------------------------------------

    private async Task CaptureAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        if (_currentProfile == null)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_tenant"]);

        // The source site gets its own profile whose TenantUrl is that site; only ClientId and
        // Name carry over from the connected profile.
        var siteProfile = new TenantProfile
        {
            TenantUrl = SourceSiteUrl.Trim().TrimEnd('/'),
            ClientId = _currentProfile.ClientId,
            Name = _currentProfile.Name,
        };
        var ctx = await _sessionManager.GetOrCreateContextAsync(siteProfile, ct);

        var options = new SiteTemplateOptions
        {
            CaptureLibraries = CaptureLibraries,
            CaptureFolders = CaptureFolders,
            CapturePermissionGroups = CapturePermissionGroups,
            CaptureLogo = CaptureLogo,
            CaptureSettings = CaptureSettings,
        };
        var template = await _templateService.CaptureTemplateAsync(ctx, options, progress, ct);
        if (!string.IsNullOrWhiteSpace(TemplateName))
            template.Name = TemplateName.Trim();

        await _templateRepository.SaveAsync(template);
        await RefreshAsync();
    }

    // ---------------------------------------------------------------------------
    // Apply
    // ---------------------------------------------------------------------------

    private async Task ApplyAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        if (_currentProfile == null)
            throw new InvalidOperationException(TranslationSource.Instance["err.no_tenant"]);
        if (SelectedTemplate == null) return;

        // The new site is created from the tenant root context, as in Bulk Sites.
        var ctx = await _sessionManager.GetOrCreateContextAsync(_currentProfile, ct);
        AppliedSiteUrl = await _templateService.ApplyTemplateAsync(
            ctx, SelectedTemplate, NewSiteTitle.Trim(), NewSiteAlias.Trim(), progress, ct);
    }

    // ---------------------------------------------------------------------------
    // Rename / delete
    // ---------------------------------------------------------------------------

    private async Task RenameAsync()
    {
        if (SelectedTemplate == null || RenameDialogFactory == null) return;

        var id = SelectedTemplate.Id;
        var newName = RenameDialogFactory(SelectedTemplate.Name);
        if (string.IsNullOrWhiteSpace(newName)) return;

        await RunAsync(async (ct, progress) =>
        {
            await _templateRepository.RenameAsync(id, newName.Trim());
            await RefreshAsync();
        });
    }

    private async Task DeleteAsync(CancellationToken ct, IProgress<OperationProgress> progress)
    {
        if (SelectedTemplate == null) return;

        await _templateRepository.DeleteAsync(SelectedTemplate.Id);
        await RefreshAsync();
    }

    // ---------------------------------------------------------------------------
    // Tenant switch
    // ---------------------------------------------------------------------------

    protected override void OnTenantSwitched(TenantProfile profile)
    {
        // Templates are local files, so the list stays across tenants.
        _currentProfile = profile;
        AppliedSiteUrl = string.Empty;
    }

    /// <summary>
    /// This sets the profile without clearing anything, as in SearchViewModel.
    /// </summary>
    internal void SetCurrentProfile(TenantProfile profile) => _currentProfile = profile;
}
