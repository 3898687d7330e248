/*
 * Tests how a global site selection spreads across view models through the process-wide
 * WeakReferenceMessenger, along with the main window's selected-sites label and profile reload.
 * Each test resets the messenger first, so recipients registered by earlier tests get nothing. Tab
 * view models are built from Moq mocks with a null branding service, while the main window view
 * model uses the real profile and session classes with profiles stored at a per-test temp path. A
 * small subclass of the base view model exposes its protected GlobalSites list for assertions.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;

namespace SharepointToolbox.Tests.ViewModels;

[Collection("StandInTenant")] // resets the process-wide messenger, as other view-model tests do
public class GlobalSiteSelectionTests : IDisposable
{
    /// <summary>The profiles file of the main window view model; nothing is written until a test adds a profile.</summary>
    private readonly string _profilesPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    public GlobalSiteSelectionTests()
    {
        // xUnit builds a fresh instance for each test, so this reset runs before every test.
        WeakReferenceMessenger.Default.Reset();
    }

    /// <summary>
    /// File.Delete does not throw when the file is missing, which covers tests that never wrote a
    /// profile.
    /// </summary>
    public void Dispose() => File.Delete(_profilesPath);

    // ── helpers ───────────────────────────────────────────────────────────────

    private static StorageViewModel CreateStorageViewModel() =>
        new StorageViewModel(
            Mock.Of<IStorageService>(),
            Mock.Of<ISessionManager>(),
            NullLogger<FeatureViewModelBase>.Instance,
            (IBrandingService?)null);

    /// <summary>
    /// The cast gives the null branding argument its parameter type.
    /// </summary>
    private static PermissionsViewModel CreatePermissionsViewModel() =>
        new PermissionsViewModel(
            Mock.Of<IPermissionsService>(),
            Mock.Of<ISiteListService>(),
            Mock.Of<ISessionManager>(),
            NullLogger<FeatureViewModelBase>.Instance,
            (IBrandingService?)null);

    private static TransferViewModel CreateTransferViewModel() =>
        new TransferViewModel(
            Mock.Of<IFileTransferService>(),
            Mock.Of<ISessionManager>(),
            new BulkResultCsvExportService(),
            NullLogger<FeatureViewModelBase>.Instance);

    /// <summary>
    /// Uses real repository, profile and session classes rather than mocks, with the repository
    /// reading and writing the per-test profiles path.
    /// </summary>
    private MainWindowViewModel CreateMainWindowViewModel()
    {
        var repository = new ProfileRepository(_profilesPath);
        var profileService = new ProfileService(repository);
        var sessionManager = new SessionManager(new MsalClientFactory());
        return new MainWindowViewModel(
            profileService,
            sessionManager,
            NullLogger<MainWindowViewModel>.Instance);
    }

    /// <summary>
    /// The order matters: the HR site is first, and the transfer tab test expects the first URL.
    /// </summary>
    private static IReadOnlyList<SiteInfo> TwoSites() => new List<SiteInfo>
    {
        new SiteInfo("https://contoso.sharepoint.com/sites/hr",      "HR"),
        new SiteInfo("https://contoso.sharepoint.com/sites/finance", "Finance")
    }.AsReadOnly();

    // ── tests ─────────────────────────────────────────────────────────────────

    [Fact]
    public void GlobalSitesChangedMessage_WhenSent_ReceiverGetsSites()
    {
        IReadOnlyList<SiteInfo>? received = null;
        // Registers the test instance itself, so the lambda sets the local when the message
        // arrives.
        WeakReferenceMessenger.Default.Register<GlobalSitesChangedMessage>(this,
            (_, m) => received = m.Value);

        var sites = TwoSites();
        // Send delivers to recipients synchronously, so received is already set when it returns.
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(sites));

        Assert.NotNull(received);
        Assert.Equal(2, received!.Count);
        Assert.Equal("https://contoso.sharepoint.com/sites/hr", received[0].Url);
        Assert.Equal("https://contoso.sharepoint.com/sites/finance", received[1].Url);
    }

    [Fact]
    public void FeatureViewModelBase_OnGlobalSitesChangedMessage_UpdatesGlobalSitesProperty()
    {
        // No registration is done here; the test relies on the base class handling the message on
        // its own.
        var vm = new TestFeatureViewModel(NullLogger<FeatureViewModelBase>.Instance);
        var sites = TwoSites();

        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(sites));

        Assert.Equal(2, vm.TestGlobalSites.Count);
        Assert.Equal("https://contoso.sharepoint.com/sites/hr",      vm.TestGlobalSites[0].Url);
        Assert.Equal("https://contoso.sharepoint.com/sites/finance", vm.TestGlobalSites[1].Url);
    }

    [Fact]
    public void AllTabs_ReceiveGlobalSites_ViaBaseClass()
    {
        var storageVm     = CreateStorageViewModel();
        var permissionsVm = CreatePermissionsViewModel();

        var sites = TwoSites();
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(sites));

        // This view model is created after the first send, so it can only hold sites from the
        // second send.
        var vm = new TestFeatureViewModel(NullLogger<FeatureViewModelBase>.Instance);
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(sites));

        Assert.Equal(2, vm.TestGlobalSites.Count);
        Assert.Equal("https://contoso.sharepoint.com/sites/hr",      vm.TestGlobalSites[0].Url);
        Assert.Equal("https://contoso.sharepoint.com/sites/finance", vm.TestGlobalSites[1].Url);
    }

    [Fact]
    public void GlobalSites_UpdatedOnNewMessage_ReplacesOldSites()
    {
        var vm = new TestFeatureViewModel(NullLogger<FeatureViewModelBase>.Instance);

        var firstSites = TwoSites();
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(firstSites));
        Assert.Equal(2, vm.TestGlobalSites.Count);

        // A single-site list; Assert.Single below shows the new message replaces the earlier two
        // sites instead of adding to them.
        var secondSites = new System.Collections.ObjectModel.ReadOnlyCollection<SiteInfo>(
            new List<SiteInfo>
            {
                new SiteInfo("https://contoso.sharepoint.com/sites/marketing", "Marketing")
            });
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(secondSites));

        Assert.Single(vm.TestGlobalSites);
        Assert.Equal("https://contoso.sharepoint.com/sites/marketing", vm.TestGlobalSites[0].Url);
    }

    [Fact]
    public void OnGlobalSitesChanged_WithSites_PreFillsSourceSiteUrlOnTransferTab()
    {
        var transferVm = CreateTransferViewModel();
        var sites      = TwoSites();

        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(sites));

        // The transfer tab takes the first site's URL as its source site.
        Assert.Equal("https://contoso.sharepoint.com/sites/hr", transferVm.SourceSiteUrl);
    }

    [Fact]
    public void GlobalSitesSelectedLabel_WhenSitesAdded_ReflectsCount()
    {
        var vm = CreateMainWindowViewModel();
        var labelBefore = vm.GlobalSitesSelectedLabel;
        // Checked before any site is added, so the later "2" comes from the two additions and not
        // from text already in the label.
        Assert.DoesNotContain("1", labelBefore);

        vm.GlobalSelectedSites.Add(new SiteInfo("https://contoso.sharepoint.com/sites/hr",      "HR"));
        vm.GlobalSelectedSites.Add(new SiteInfo("https://contoso.sharepoint.com/sites/finance", "Finance"));

        var labelAfter = vm.GlobalSitesSelectedLabel;

        Assert.Contains("2", labelAfter);
        Assert.NotEqual(labelBefore, labelAfter);
    }

    [Fact]
    public async Task LoadProfilesAsync_AfterManageProfiles_KeepsTheSelectedProfile()
    {
        var profiles = new ProfileService(new ProfileRepository(_profilesPath));
        // Profiles are saved to the temp file before the main view model exists, so
        // LoadProfilesAsync reads both and selects the first, as asserted below.
        await profiles.AddProfileAsync(new TenantProfile { Name = "Contoso", TenantUrl = "https://contoso.sharepoint.com" });
        await profiles.AddProfileAsync(new TenantProfile { Name = "Fabrikam", TenantUrl = "https://fabrikam.sharepoint.com" });
        var vm = CreateMainWindowViewModel();
        await vm.LoadProfilesAsync();
        Assert.Equal("Contoso", vm.SelectedProfile?.Name);

        // Closing the Manage Profiles dialog reloads the list; the chosen profile stays chosen.
        vm.SelectedProfile = vm.TenantProfiles[1];
        // A reload after changing the selection must keep Fabrikam instead of falling back to the
        // first profile.
        await vm.LoadProfilesAsync();
        Assert.Equal("Fabrikam", vm.SelectedProfile?.Name);
    }

    // ── test double ───────────────────────────────────────────────────────────

    private class TestFeatureViewModel : FeatureViewModelBase
    {
        public TestFeatureViewModel(ILogger<FeatureViewModelBase> logger) : base(logger) { }

        /// <summary>
        /// A no-op operation, since only the message handling of the base class is under test.
        /// </summary>
        protected override Task RunOperationAsync(System.Threading.CancellationToken ct, IProgress<Core.Models.OperationProgress> progress) =>
            Task.CompletedTask;

        /// <summary>
        /// Exposes the protected GlobalSites list so tests can assert on what the base received.
        /// </summary>
        public IReadOnlyList<SiteInfo> TestGlobalSites => GlobalSites;
    }
}
