using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;
using GraphClientFactory = SharepointToolbox.Infrastructure.Auth.GraphClientFactory;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;

namespace SharepointToolbox.ViewModels;

public partial class ProfileManagementViewModel : ObservableObject
{
    /// <summary>
    /// Well-known first-party Microsoft Graph PowerShell client ID.
    /// Used to bootstrap permissions when the tenant has no custom app.
    /// </summary>
    private const string BootstrapClientId = "14d82eec-204b-4c2f-b7e8-296a70dab67e";

    private readonly ProfileService _profileService;
    private readonly IBrandingService _brandingService;
    private readonly GraphClientFactory _graphClientFactory;
    private readonly ILogger<ProfileManagementViewModel> _logger;
    private readonly IAppRegistrationService _appRegistrationService;

    [ObservableProperty]
    private TenantProfile? _selectedProfile;

    [ObservableProperty]
    private string _newName = string.Empty;

    /// <summary>
    /// New tenant URL input field.
    /// Named NewTenantUrl rather than TenantUrl to avoid collision with TenantProfile.TenantUrl
    /// — CommunityToolkit.Mvvm source generator fails CS0102 (duplicate member declaration).
    /// Binding contract: ProfileManagementView.xaml must use Path=NewTenantUrl.
    /// </summary>
    [ObservableProperty]
    private string _newTenantUrl = string.Empty;

    /// <summary>
    /// New Client ID override. Optional — auto-resolved if empty.
    /// </summary>
    [ObservableProperty]
    private string _newClientId = string.Empty;

    [ObservableProperty]
    private string _validationMessage = string.Empty;

    private string? _clientLogoPreview;

    public string? ClientLogoPreview
    {
        get => _clientLogoPreview;
        // The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        private set
        {
            _clientLogoPreview = value;
            OnPropertyChanged(nameof(ClientLogoPreview));
        }
    }

    /// <summary>Whether the registration process is in progress.</summary>
    [ObservableProperty]
    private bool _isRegistering;

    /// <summary>Whether to show fallback manual registration instructions.</summary>
    [ObservableProperty]
    private bool _showFallbackInstructions;

    /// <summary>Current registration status message.</summary>
    [ObservableProperty]
    private string _registrationStatus = string.Empty;

    /// <summary>Whether the selected profile has a registered app.</summary>
    public bool HasRegisteredApp => SelectedProfile?.AppId is not null;

    public ObservableCollection<TenantProfile> Profiles { get; } = [];

    public IAsyncRelayCommand AddCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand BrowseClientLogoCommand { get; }
    public IAsyncRelayCommand ClearClientLogoCommand { get; }
    public IAsyncRelayCommand AutoPullClientLogoCommand { get; }

    /// <summary>Command to register a New Azure AD application.</summary>
    public IAsyncRelayCommand RegisterAppCommand { get; }

    /// <summary>Command to remove a registered application.</summary>
    public IAsyncRelayCommand RemoveAppCommand { get; }

    public ProfileManagementViewModel(ProfileService profileService, IBrandingService brandingService, GraphClientFactory graphClientFactory, ILogger<ProfileManagementViewModel> logger, IAppRegistrationService appRegistrationService)
    {
        _profileService = profileService;
        _brandingService = brandingService;
        _graphClientFactory = graphClientFactory;
        _logger = logger;
        _appRegistrationService = appRegistrationService;

        // Add and Save depend on the edit fields and are re-evaluated through the OnNew*Changed
        // handlers.
        AddCommand = new AsyncRelayCommand(AddAsync, CanAdd);
        SaveCommand = new AsyncRelayCommand(SaveAsync, CanSave);
        // These predicates read SelectedProfile and are refreshed in OnSelectedProfileChanged.
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => SelectedProfile is not null);
        BrowseClientLogoCommand = new AsyncRelayCommand(BrowseClientLogoAsync, () => SelectedProfile is not null);
        ClearClientLogoCommand = new AsyncRelayCommand(ClearClientLogoAsync, () => SelectedProfile is not null);
        AutoPullClientLogoCommand = new AsyncRelayCommand(AutoPullClientLogoAsync, () => SelectedProfile is not null);
        RegisterAppCommand = new AsyncRelayCommand(RegisterAppAsync, CanRegisterApp);
        RemoveAppCommand = new AsyncRelayCommand(RemoveAppAsync, CanRemoveApp);
    }

    /// <summary>
    /// Loads profiles from the service and populates the collection.
    /// Called by BrandingHostService at startup to pre-populate without requiring tab navigation.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // The list is cleared only after loading succeeds, so a failed load keeps the current
            // entries. A second call replaces the entries instead of appending.
            var loaded = await _profileService.GetProfilesAsync();
            Profiles.Clear();
            foreach (var p in loaded) Profiles.Add(p);
        }
        catch (Exception ex)
        {
            // Load failures are only logged. ValidationMessage is not set.
            _logger.LogError(ex, "Failed to load profiles.");
        }
    }

    private static string? FormatLogoPreview(LogoData? logo)
    {
        if (logo is null)
        {
            return null;
        }

        // For example, MimeType "image/png" gives "data:image/png;base64,<Base64>". A null logo
        // gives null, which clears the preview.
        return $"data:{logo.MimeType};base64,{logo.Base64}";
    }

    /// <summary>
    /// Sync NewTenantUrl + NewClientId when the user picks a profile from the list.
    /// CommunityToolkit.Mvvm source generator creates OnSelectedProfileChanged(TenantProfile? value).
    /// </summary>
    partial void OnSelectedProfileChanged(TenantProfile? value)
    {
        if (value is not null)
        {
            NewName = value.Name;
            NewTenantUrl = value.TenantUrl;
            NewClientId = value.ClientId ?? string.Empty;
        }
        else
        {
            NewName = string.Empty;
            NewTenantUrl = string.Empty;
            NewClientId = string.Empty;
        }

        ValidationMessage = string.Empty;
        // A null profile or a profile without a logo both give a null preview.
        ClientLogoPreview = FormatLogoPreview(value?.ClientLogo);
        // AsyncRelayCommand only re-queries its CanExecute predicate when NotifyCanExecuteChanged
        // is called. Every command whose predicate reads SelectedProfile is refreshed here.
        BrowseClientLogoCommand.NotifyCanExecuteChanged();
        ClearClientLogoCommand.NotifyCanExecuteChanged();
        AutoPullClientLogoCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        // HasRegisteredApp has no backing field, so its change must be raised by hand whenever
        // SelectedProfile or its AppId changes.
        OnPropertyChanged(nameof(HasRegisteredApp));
        RegisterAppCommand.NotifyCanExecuteChanged();
        RemoveAppCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Called when the user edits the Name field — re-evaluate Save/Add CanExecute.
    /// CommunityToolkit.Mvvm source generator creates this partial method automatically.
    /// </summary>
    partial void OnNewNameChanged(string value) => NotifyCommandsCanExecuteChanged();

    /// <summary>
    /// Called when the user edits the Tenant URL field — re-evaluate Save/Add CanExecute.
    /// CommunityToolkit.Mvvm source generator creates this partial method automatically.
    /// </summary>
    partial void OnNewTenantUrlChanged(string value) => NotifyCommandsCanExecuteChanged();

    /// <summary>
    /// Called when the user edits the Client ID field — re-evaluate Save/Add CanExecute.
    /// </summary>
    partial void OnNewClientIdChanged(string value) => NotifyCommandsCanExecuteChanged();

    /// <summary>
    /// Called when registration starts or ends — re-evaluate Register/Remove CanExecute.
    /// </summary>
    partial void OnIsRegisteringChanged(bool value)
    {
        // CanRegisterApp and CanRemoveApp both require !IsRegistering, so both commands are
        // disabled for the whole run of either operation.
        RegisterAppCommand.NotifyCanExecuteChanged();
        RemoveAppCommand.NotifyCanExecuteChanged();
    }

    private void NotifyCommandsCanExecuteChanged()
    {
        AddCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    private bool CanAdd()
    {
        if (string.IsNullOrWhiteSpace(NewName)) return false;
        if (!Uri.TryCreate(NewTenantUrl, UriKind.Absolute, out _)) return false;

        // If a profile is selected and the name exactly matches it,
        // Add should be disabled — Save is the correct action for editing.
        // If the user changes the name, Add is re-enabled to create a new profile.
        if (SelectedProfile is not null &&
            string.Equals(NewName.Trim(), SelectedProfile.Name, StringComparison.Ordinal))
            return false;

        return true;
    }

    private bool CanSave()
    {
        // Save edits the currently selected profile.
        if (SelectedProfile is null) return false;
        // Unlike CanAdd, the name is not compared with the selected profile, so Save stays enabled
        // even when nothing was edited.
        if (string.IsNullOrWhiteSpace(NewName)) return false;
        if (!Uri.TryCreate(NewTenantUrl, UriKind.Absolute, out _)) return false;
        return true;
    }

    private async Task AddAsync()
    {
        // AsyncRelayCommand does not check CanExecute before running, so the guard is repeated for
        // direct calls.
        if (!CanAdd()) return;
        try
        {
            var profile = new TenantProfile
            {
                Name = NewName.Trim(),
                TenantUrl = NewTenantUrl.Trim(),
                ClientId = NewClientId?.Trim() ?? string.Empty,
            };
            await _profileService.AddProfileAsync(profile);
            // The list is updated only after the store accepts the profile.
            Profiles.Add(profile);
            // Clearing NewName re-runs CanAdd through OnNewNameChanged, which disables Add until
            // new input arrives.
            NewName = string.Empty;
            NewTenantUrl = string.Empty;
            NewClientId = string.Empty;
            ValidationMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ValidationMessage = ex.Message;
            _logger.LogError(ex, "Failed to add profile.");
        }
    }

    private async Task SaveAsync()
    {
        // Same guard as AddAsync, so SelectedProfile is non-null below.
        if (!CanSave()) return;

        // Handle the three editing scenarios:
        // 1. Name unchanged, URL changed  → update tenant URL in-place
        // 2. Name changed, URL unchanged  → rename profile
        // 3. Both changed                 → rename then update URL
        var target = SelectedProfile!;
        try
        {
            var newName = NewName.Trim();
            var newUrl = NewTenantUrl.Trim();
            var newClientId = NewClientId?.Trim() ?? string.Empty;
            var oldName = target.Name;

            // Apply rename first (changes the profile's Name + file path)
            if (!string.Equals(oldName, newName, StringComparison.Ordinal))
            {
                // target.Name changes only after the service rename succeeds. A failed rename
                // leaves the in-memory profile under its old name, and the URL and ClientId are
                // not touched.
                await _profileService.RenameProfileAsync(oldName, newName);
                target.Name = newName;
            }

            // Apply URL and ClientId update
            target.TenantUrl = newUrl;
            target.ClientId = newClientId;
            await _profileService.UpdateProfileAsync(target);

            // Refresh the observable collection in-place:
            // only replace the changed item rather than clearing and reloading the
            // whole collection, which triggers a full visual-tree rebuild at 1000+ profiles.
            var idx = Profiles.IndexOf(target);
            if (idx >= 0)
            {
                Profiles.RemoveAt(idx);
                // Replacing the item at the same index raises a Remove and an Add notification, so
                // only that row is rebuilt.
                Profiles.Insert(idx, target);
                // The ViewModel still holds `target` so SelectedProfile remains valid;
                // re-set it so the DataGrid selection highlight is kept.
                SelectedProfile = target;
            }

            ValidationMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ValidationMessage = ex.Message;
            _logger.LogError(ex, "Failed to save profile.");
        }
    }

    private async Task DeleteAsync()
    {
        if (SelectedProfile is null) return;
        try
        {
            await _profileService.DeleteProfileAsync(SelectedProfile.Name);
            // The list row is removed only after the store delete succeeds. The removal has to
            // happen before SelectedProfile is nulled, because nulling first would lose the
            // reference.
            Profiles.Remove(SelectedProfile);
            // Nulling the selection runs OnSelectedProfileChanged, which blanks the edit fields
            // and disables selection-based commands.
            SelectedProfile = null;
        }
        catch (Exception ex)
        {
            ValidationMessage = ex.Message;
            _logger.LogError(ex, "Failed to delete profile.");
        }
    }

    private async Task BrowseClientLogoAsync()
    {
        if (SelectedProfile is null) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select client logo",
            Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        };

        // ShowDialog returns bool?, and cancel or close yields false or null. Only an explicit
        // true continues.
        if (dialog.ShowDialog() != true) return;

        try
        {
            var logo = await _brandingService.ImportLogoAsync(dialog.FileName);
            // As with clearing, the in-memory logo and preview change before the save runs.
            SelectedProfile.ClientLogo = logo;
            ClientLogoPreview = FormatLogoPreview(logo);
            await _profileService.UpdateProfileAsync(SelectedProfile);
            ValidationMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ValidationMessage = ex.Message;
            _logger.LogError(ex, "Failed to import client logo.");
        }
    }

    private async Task ClearClientLogoAsync()
    {
        if (SelectedProfile is null) return;
        try
        {
            // The profile and preview are cleared before saving, so a failed save leaves them
            // cleared with the error shown.
            SelectedProfile.ClientLogo = null;
            ClientLogoPreview = null;
            await _profileService.UpdateProfileAsync(SelectedProfile);
            ValidationMessage = string.Empty;
        }
        catch (Exception ex)
        {
            ValidationMessage = ex.Message;
            _logger.LogError(ex, "Failed to clear client logo.");
        }
    }

    /// <summary>
    /// Fetches the organization's square logo from Entra's branding API, imports it
    /// into the persisted client logo slot (fit/background/transparency auto-inferred
    /// by BrandingService.ImportLogoAsync), saves the profile, and refreshes the preview.
    /// Uses a Graph client built for the selected profile's client ID.
    /// </summary>
    private async Task AutoPullClientLogoAsync()
    {
        if (SelectedProfile is null) return;

        try
        {
            // Step 1: Build a Graph client for the selected profile.
            var client = await _graphClientFactory.CreateClientAsync(SelectedProfile.ClientId);

            // Step 2: Call the Organization root endpoint to resolve the tenant's org ID.
            var org = await client.Organization.GetAsync();
            // Only the first organization entry is used. A null response, null Value or empty list
            // stops here without changing the profile.
            var orgId = org?.Value?.FirstOrDefault()?.Id;
            if (orgId is null)
            {
                ValidationMessage = "Could not determine organization ID.";
                return;
            }

            // Step 3: Fetch the square logo stream from Entra.
            using var stream = await client.Organization[orgId].Branding.Localizations["default"].SquareLogo.GetAsync();

            // Step 4: Guard against empty streams (no logo configured).
            if (stream is null || stream.Length == 0)
            {
                ValidationMessage = "No branding logo found for this tenant.";
                return;
            }

            // Step 5: Buffer the stream bytes and import into the persisted logo slot.
            using var ms = new MemoryStream();
            // ImportLogoFromBytesAsync takes a byte array, so the whole response is buffered in
            // memory first.
            await stream.CopyToAsync(ms);
            var logoBytes = ms.ToArray();
            var logo = await _brandingService.ImportLogoFromBytesAsync(logoBytes);

            // Step 6: Assign to the profile and refresh the preview.
            SelectedProfile.ClientLogo = logo;
            // The profile and preview are updated before saving. If the save throws, they keep the
            // new logo while ValidationMessage shows the error.
            ClientLogoPreview = FormatLogoPreview(logo);

            // Step 7: Persist and confirm to the user.
            await _profileService.UpdateProfileAsync(SelectedProfile);
            ValidationMessage = "Client logo pulled from Entra branding.";
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex) when (ex.ResponseStatusCode == 404)
        {
            // A 404 is reported as "no branding" and, unlike other failures, is not logged.
            ValidationMessage = "No Entra branding configured for this tenant.";
        }
        catch (Exception ex)
        {
            ValidationMessage = $"Failed to pull logo: {ex.Message}";
            _logger.LogWarning(ex, "Auto-pull client logo failed.");
        }
    }

    /// <summary>Can register: a profile is selected and it has no AppId yet.</summary>
    private bool CanRegisterApp() =>
        SelectedProfile is not null && SelectedProfile.AppId is null && !IsRegistering;

    /// <summary>Can remove: a profile is selected and it has an AppId.</summary>
    private bool CanRemoveApp() =>
        SelectedProfile is not null && SelectedProfile.AppId is not null && !IsRegistering;

    /// <summary>
    /// Optional pre-work action. Called with a confirmation message before registration runs.
    /// The caller (view) sets this before invoking RegisterAppCommand.
    /// Return false to abort registration without running any further steps.
    /// </summary>
    public Func<string, bool>? ConfirmRegisterApp { get; set; }

    /// <summary>
    /// The command's cancellation token is forwarded to RegisterAsync only.
    /// </summary>
    private async Task RegisterAppAsync(CancellationToken ct)
    {
        if (SelectedProfile is null) return;
        // The profile being registered, even if the user selects another one while this runs.
        var profile = SelectedProfile;

        // Optional pre-work confirmation hook.
        // When non-null, the caller (MainWindow) shows a modal dialog before registration proceeds.
        // When null, registration proceeds immediately — graceful behaviour in tests.
        if (ConfirmRegisterApp is not null)
        {
            var warning = string.Format(SharepointToolbox.Localization.TranslationSource.Instance["profile.register.warning"], 2);

            if (!ConfirmRegisterApp(warning))
            {
                // User declined — abort before touching anything.
                return;
            }
        }

        // IsRegistering is raised only after confirmation, so a declined prompt leaves status,
        // fallback flag and commands untouched.
        IsRegistering = true;
        ShowFallbackInstructions = false;
        RegistrationStatus = SharepointToolbox.Localization.TranslationSource.Instance["profile.register.checking"];

        try
        {
            // Step 1: Determine which client ID to use for admin consent
            // The custom app does not exist yet — we bootstrap with the well-known Graph PowerShell app
            var bootstrapClientId = string.IsNullOrWhiteSpace(profile.ClientId)
                ? BootstrapClientId
                : profile.ClientId;

            RegistrationStatus = SharepointToolbox.Localization.TranslationSource.Instance["profile.register.registering"];

            // Step 2: Register the Application
            var result = await _appRegistrationService.RegisterAsync(
                bootstrapClientId,
                profile.TenantUrl,
                profile.Name,
                ct);

            if (result.IsSuccess)
            {
                // Success — NO admin consent needed (the whole point of this approach!)
                profile.AppId = result.AppId;

                // Set ClientId to the custom app so Graph calls target this tenant's app
                if (string.IsNullOrWhiteSpace(profile.ClientId))
                {
                    // An existing ClientId override is kept. Only an empty ClientId is replaced
                    // with the new AppId. AppId itself is always recorded on success.
                    profile.ClientId = result.AppId!;
                }

                // AppId and ClientId are persisted together in one update.
                await _profileService.UpdateProfileAsync(profile);

                // Update the ClientId field in the edit panel
                if (SelectedProfile == profile)
                    NewClientId = profile.ClientId;

                RegistrationStatus = SharepointToolbox.Localization.TranslationSource.Instance["profile.register.success"];
                // Register/Remove CanExecute is refreshed separately, by the finally block.
                OnPropertyChanged(nameof(HasRegisteredApp));
            }
            else if (result.IsFallback)
            {
                // In the fallback path the profile is not modified. Only the manual instructions
                // are shown.
                ShowFallbackInstructions = true;
                RegistrationStatus = SharepointToolbox.Localization.TranslationSource.Instance["profile.register.noperm"];
            }
            else
            {
                // The service's own error text is preferred, with the localized generic message
                // used when it is null.
                RegistrationStatus = result.ErrorMessage ?? SharepointToolbox.Localization.TranslationSource.Instance["profile.register.failed"];
            }
        }
        catch (Exception ex)
        {
            RegistrationStatus = ex.Message;
            _logger.LogError(ex, "Failed to register application.");
        }
        finally
        {
            // Resetting IsRegistering runs OnIsRegisteringChanged. That refreshes Register/Remove
            // CanExecute, including after AppId was set above, so Register turns off once an app
            // exists.
            IsRegistering = false;
        }
    }

    private async Task RemoveAppAsync(CancellationToken ct)
    {
        if (SelectedProfile is null) return;
        var profile = SelectedProfile;

        // Removal shares the IsRegistering flag, so Register and Remove cannot overlap.
        IsRegistering = true;
        RegistrationStatus = SharepointToolbox.Localization.TranslationSource.Instance["profile.remove.removing"];

        try
        {
            // Delete the registered Azure AD application and SPO admin principal
            await _appRegistrationService.RemoveAsync(
                profile.ClientId,
                profile.TenantUrl,
                profile.AppId,
                ct);

            // Clear any cached sign-in session for this client and tenant
            await _appRegistrationService.ClearMsalSessionAsync(
                profile.ClientId,
                profile.TenantUrl);

            // Clear the app ID
            profile.AppId = null;
            // AppId is cleared and saved only after both RemoveAsync and ClearMsalSessionAsync
            // succeed. If either throws, the profile keeps its AppId, so Remove stays available.
            // ClientId is left unchanged.
            await _profileService.UpdateProfileAsync(profile);

            RegistrationStatus = SharepointToolbox.Localization.TranslationSource.Instance["profile.remove.success"];
            // Register/Remove CanExecute is refreshed separately, by the finally block.
            OnPropertyChanged(nameof(HasRegisteredApp));
        }
        catch (Exception ex)
        {
            RegistrationStatus = ex.Message;
            _logger.LogError(ex, "Failed to remove application.");
        }
        finally
        {
            IsRegistering = false;
        }
    }
}
