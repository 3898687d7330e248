/*
 * Tests for the profile management view model against a real ProfileRepository writing a temp JSON
 * file, with branding and app registration mocked. They check that add, rename and delete reach
 * profiles.json, and that app registration writes its result to the profile it started on. They
 * also check that the logo commands need a selected profile and that clearing a logo persists and
 * empties the data-URI preview. Each test gets a fresh path from the constructor, and Dispose
 * removes whatever files were written there.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using System.Text.Json;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels;
using Xunit;

namespace SharepointToolbox.Tests.ViewModels;

/// <summary>
/// Unit tests for ProfileManagementViewModel logo commands.
/// </summary>
[Trait("Category", "Unit")]
public class ProfileManagementViewModelLogoTests : IDisposable
{
    private readonly string _tempFile;
    private readonly Mock<IBrandingService> _mockBranding;
    private readonly GraphClientFactory _graphClientFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<ProfileManagementViewModel> _logger;

    public ProfileManagementViewModelLogoTests()
    {
        // GetTempFileName creates an empty file, which is deleted at once. The path starts out
        // absent, so a test can assert that nothing was saved.
        _tempFile = Path.GetTempFileName();
        File.Delete(_tempFile);
        _mockBranding = new Mock<IBrandingService>();
        _graphClientFactory = new GraphClientFactory(new MsalClientFactory());
        _logger = NullLogger<ProfileManagementViewModel>.Instance;
    }

    public void Dispose()
    {
        if (File.Exists(_tempFile)) File.Delete(_tempFile);
        // A .tmp file next to the profile path is removed as well, if one exists.
        if (File.Exists(_tempFile + ".tmp")) File.Delete(_tempFile + ".tmp");
    }

    private ProfileManagementViewModel CreateViewModel()
    {
        // Each call builds a new repository over the same path, so every view model sees whatever
        // earlier steps of the test saved.
        var repo = new ProfileRepository(_tempFile);
        var profileService = new ProfileService(repo);
        return new ProfileManagementViewModel(profileService, _mockBranding.Object, _graphClientFactory, _logger, new Mock<IAppRegistrationService>().Object);
    }

    // ---------------------------------------------------------------------------
    // Profiles: add, rename, delete through the commands, read back from profiles.json
    // ---------------------------------------------------------------------------

    [Fact]
    public async Task AddSaveDelete_PersistToProfilesJson_InvalidUrlRefused()
    {
        var vm = CreateViewModel();
        // The stored profiles as (name, tenantUrl, clientId), read straight from the file.
        string[] Stored() => JsonDocument.Parse(File.ReadAllText(_tempFile)).RootElement
            .GetProperty("profiles").EnumerateArray()
            .Select(p => $"{p.GetProperty("name")}|{p.GetProperty("tenantUrl")}|{p.GetProperty("clientId")}")
            .ToArray();

        // Refused: a URL without a scheme is not absolute, so Add stays disabled and saves nothing.
        vm.NewName = "Contoso";
        // Without a scheme the URL is not absolute, so the Add command's CanExecute turns false.
        vm.NewTenantUrl = "contoso.sharepoint.com";
        Assert.False(vm.AddCommand.CanExecute(null));
        // Executing despite CanExecute being false must still write nothing. The file stays absent
        // and the list stays empty.
        await vm.AddCommand.ExecuteAsync(null);
        Assert.False(File.Exists(_tempFile));
        Assert.Empty(vm.Profiles);

        // The surrounding spaces are expected to be trimmed: the stored URL below has none.
        vm.NewTenantUrl = " https://contoso.sharepoint.com ";
        vm.NewClientId = "11111111-2222-3333-4444-555555555555";
        await vm.AddCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "Contoso|https://contoso.sharepoint.com|11111111-2222-3333-4444-555555555555" }, Stored());

        // Rename through Save: the stored record changes name and keeps its URL and client id.
        vm.SelectedProfile = vm.Profiles.Single();
        vm.NewName = "Contoso EU";
        await vm.SaveCommand.ExecuteAsync(null);
        // An empty ValidationMessage shows the rename passed validation.
        Assert.Equal(string.Empty, vm.ValidationMessage);
        Assert.Equal(new[] { "Contoso EU|https://contoso.sharepoint.com|11111111-2222-3333-4444-555555555555" }, Stored());
        Assert.Equal("Contoso EU", vm.Profiles.Single().Name);

        await vm.DeleteCommand.ExecuteAsync(null);
        // Stored still parses here, so the file remains with an empty profiles array rather than
        // being deleted.
        Assert.Empty(Stored());
        Assert.Empty(vm.Profiles);
        Assert.Null(vm.SelectedProfile);
    }

    [Fact]
    public async Task RegisterApp_OtherProfileSelectedWhileRunning_RecordsTheAppOnTheRegisteredProfile()
    {
        // The TaskCompletionSource keeps the registration pending until the test releases it, so
        // the selection can change mid-run.
        var registration = new TaskCompletionSource<AppRegistrationResult>();
        var apps = new Mock<IAppRegistrationService>();
        // The mock matches only Fabrikam's URL and name. Any other call returns the default value
        // of the loose mock.
        apps.Setup(a => a.RegisterAsync(It.IsAny<string>(), "https://fabrikam.sharepoint.com", "Fabrikam", It.IsAny<CancellationToken>()))
            .Returns(registration.Task);
        var service = new ProfileService(new ProfileRepository(_tempFile));
        await service.AddProfileAsync(new TenantProfile { Name = "Contoso", TenantUrl = "https://contoso.sharepoint.com" });
        await service.AddProfileAsync(new TenantProfile { Name = "Fabrikam", TenantUrl = "https://fabrikam.sharepoint.com" });
        var vm = new ProfileManagementViewModel(service, _mockBranding.Object, _graphClientFactory, _logger, apps.Object);
        await vm.LoadAsync();

        // Profiles[1] is Fabrikam, the second profile added.
        vm.SelectedProfile = vm.Profiles[1];
        // The command is started but not awaited, so the run is paused at the pending
        // registration.
        var run = vm.RegisterAppCommand.ExecuteAsync(null);
        // Selecting Contoso while the run waits is the case under test.
        vm.SelectedProfile = vm.Profiles[0];
        // The registration completes as a success carrying the app id "app-1".
        registration.SetResult(AppRegistrationResult.Success("app-1"));
        await run;

        var stored = await service.GetProfilesAsync();
        // Contoso stays untouched, with an empty ClientId and a null AppId, although it was
        // selected when the result arrived.
        Assert.Equal(("", null), (stored[0].ClientId, stored[0].AppId));
        // Fabrikam, the profile the run started on, receives the id as both ClientId and AppId.
        Assert.Equal(("app-1", "app-1"), (stored[1].ClientId, stored[1].AppId));
        // The form now shows Contoso, so its client id field is not filled with the new id.
        Assert.Equal(string.Empty, vm.NewClientId);
    }

    // ---------------------------------------------------------------------------
    // Commands exist
    // ---------------------------------------------------------------------------

    [Fact]
    public void Constructor_BrowseClientLogoCommand_IsNotNull()
    {
        var vm = CreateViewModel();
        Assert.NotNull(vm.BrowseClientLogoCommand);
    }

    [Fact]
    public void Constructor_ClearClientLogoCommand_IsNotNull()
    {
        var vm = CreateViewModel();
        Assert.NotNull(vm.ClearClientLogoCommand);
    }

    [Fact]
    public void Constructor_AutoPullClientLogoCommand_IsNotNull()
    {
        var vm = CreateViewModel();
        Assert.NotNull(vm.AutoPullClientLogoCommand);
    }

    // ---------------------------------------------------------------------------
    // CanExecute: logo commands blocked when no profile selected
    // ---------------------------------------------------------------------------

    [Fact]
    public void BrowseClientLogoCommand_CannotExecute_WhenNoProfileSelected()
    {
        var vm = CreateViewModel();
        // With no SelectedProfile, none of the logo commands can run.
        Assert.False(vm.BrowseClientLogoCommand.CanExecute(null));
    }

    [Fact]
    public void ClearClientLogoCommand_CannotExecute_WhenNoProfileSelected()
    {
        var vm = CreateViewModel();
        Assert.False(vm.ClearClientLogoCommand.CanExecute(null));
    }

    [Fact]
    public void AutoPullClientLogoCommand_CannotExecute_WhenNoProfileSelected()
    {
        var vm = CreateViewModel();
        Assert.False(vm.AutoPullClientLogoCommand.CanExecute(null));
    }

    // ---------------------------------------------------------------------------
    // ClearClientLogo: sets ClientLogo = null on the selected profile and persists
    // ---------------------------------------------------------------------------

    [Fact]
    public async Task ClearClientLogoCommand_ClearsClientLogo_AndPersists()
    {
        var repo = new ProfileRepository(_tempFile);
        var profileService = new ProfileService(repo);
        // The profile carries a logo, so clearing it has something to remove.
        var profile = new TenantProfile
        {
            Name = "TestTenant",
            TenantUrl = "https://test.sharepoint.com",
            ClientId = "00000000-0000-0000-0000-000000000001",
            ClientLogo = new LogoData { Base64 = "dGVzdA==", MimeType = "image/png" }
        };
        await profileService.AddProfileAsync(profile);

        var vm = new ProfileManagementViewModel(profileService, _mockBranding.Object, _graphClientFactory, _logger, new Mock<IAppRegistrationService>().Object);
        // The view model gets the same instance that was saved. This lets the test check both the
        // object and the stored copy.
        vm.SelectedProfile = profile;

        await vm.ClearClientLogoCommand.ExecuteAsync(null);

        // Local profile must have ClientLogo cleared
        Assert.Null(profile.ClientLogo);

        // Verify persisted — reload from repo and check
        var profiles = await profileService.GetProfilesAsync();
        // This reloads through the service, so the check reads what was saved rather than the
        // local instance.
        var persisted = profiles.First(p => p.Name == "TestTenant");
        Assert.Null(persisted.ClientLogo);
    }

    // ---------------------------------------------------------------------------
    // ClientLogoPreview: property exists and updates when SelectedProfile changes
    // ---------------------------------------------------------------------------

    [Fact]
    public void ClientLogoPreview_IsNull_WhenNoProfileSelected()
    {
        var vm = CreateViewModel();
        Assert.Null(vm.ClientLogoPreview);
    }

    [Fact]
    public void ClientLogoPreview_UpdatesToDataUri_WhenProfileWithLogoSelected()
    {
        var vm = CreateViewModel();
        var profile = new TenantProfile
        {
            Name = "WithLogo",
            TenantUrl = "https://test.sharepoint.com",
            ClientId = "00000000-0000-0000-0000-000000000002",
            ClientLogo = new LogoData { Base64 = "dGVzdA==", MimeType = "image/png" }
        };

        // This profile was never saved, so the preview is computed from the selected object alone.
        vm.SelectedProfile = profile;

        // The preview has the form data:, then the MIME type, then ;base64, then the Base64 text.
        // Here that is data:image/png;base64, followed by the stored string.
        Assert.Equal("data:image/png;base64,dGVzdA==", vm.ClientLogoPreview);
    }

    [Fact]
    public void ClientLogoPreview_IsNull_WhenProfileWithoutLogoSelected()
    {
        var vm = CreateViewModel();
        var profile = new TenantProfile
        {
            Name = "NoLogo",
            TenantUrl = "https://test.sharepoint.com",
            ClientId = "00000000-0000-0000-0000-000000000003"
            // ClientLogo is null by default
        };

        vm.SelectedProfile = profile;

        Assert.Null(vm.ClientLogoPreview);
    }

    [Fact]
    public async Task ClearClientLogoCommand_SetsClientLogoPreviewToNull()
    {
        var repo = new ProfileRepository(_tempFile);
        var profileService = new ProfileService(repo);
        var profile = new TenantProfile
        {
            Name = "ClearTest",
            TenantUrl = "https://test.sharepoint.com",
            ClientId = "00000000-0000-0000-0000-000000000004",
            ClientLogo = new LogoData { Base64 = "dGVzdA==", MimeType = "image/png" }
        };
        await profileService.AddProfileAsync(profile);

        var vm = new ProfileManagementViewModel(profileService, _mockBranding.Object, _graphClientFactory, _logger, new Mock<IAppRegistrationService>().Object);
        vm.SelectedProfile = profile;

        // Precondition: preview is non-null
        Assert.NotNull(vm.ClientLogoPreview);

        await vm.ClearClientLogoCommand.ExecuteAsync(null);

        // After clear, preview should be null
        Assert.Null(vm.ClientLogoPreview);
    }
}
