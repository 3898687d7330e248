using CommunityToolkit.Mvvm.Messaging;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Services;
using Moq;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Tests.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.Infrastructure.Auth;
using SharePointStandIn;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;

namespace SharepointToolbox.Tests.ViewModels;

/// <summary>
/// Joining the StandInTenant collection means xUnit runs this class one test at a time with the
/// other classes in that collection. This matters because StandInTenant.Current is static and is
/// replaced in the export test.
/// </summary>
[Collection("StandInTenant")]
public class PermissionsViewModelTests
{
    [Fact]
    [Trait("Category", "WindowsOnly")] // the scan path touches WPF (Application.Current)
    public async Task StartScanAsync_WithMultipleSiteUrls_CallsServiceOncePerUrl()
    {
        // The scan returns an empty list for any context and options, so the test counts calls and
        // ignores results.
        var mockPermissionsService = new Mock<IPermissionsService>();
        mockPermissionsService
            .Setup(s => s.ScanSiteAsync(It.IsAny<Microsoft.SharePoint.Client.ClientContext>(),
                It.IsAny<ScanOptions>(), It.IsAny<IProgress<OperationProgress>>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync(new List<PermissionEntry>());

        var mockSiteListService = new Mock<ISiteListService>();
        var mockSessionManager = new Mock<ISessionManager>();
        // The session hands back a null ClientContext. The mocked scan accepts any context, so no
        // connection is attempted.
        mockSessionManager
            .Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((Microsoft.SharePoint.Client.ClientContext)null!);

        // This uses the four-argument constructor, without settings or an elevation service.
        var vm = new PermissionsViewModel(
            mockPermissionsService.Object,
            mockSiteListService.Object,
            mockSessionManager.Object,
            new NullLogger<FeatureViewModelBase>());

        // Send a GlobalSitesChangedMessage with 2 explicit site URLs
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(new List<SiteInfo>
        {
            new("https://tenant1.sharepoint.com/sites/alpha", "Alpha"),
            new("https://tenant1.sharepoint.com/sites/beta", "Beta"),
        }.AsReadOnly()));

        // The profile supplies the tenant the session manager is asked about. Its values matter
        // only to the mock, which ignores them.
        vm.SetCurrentProfile(new TenantProfile
        {
            Name = "Test",
            TenantUrl = "https://tenant1.sharepoint.com",
            ClientId = "client-id"
        });

        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        // Each URL must appear exactly once — no duplicates
        mockPermissionsService.Verify(
            s => s.ScanSiteAsync(It.IsAny<Microsoft.SharePoint.Client.ClientContext>(),
                It.IsAny<ScanOptions>(), It.IsAny<IProgress<OperationProgress>>(), It.IsAny<CancellationToken>()),
            Times.Exactly(2));
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the scan path touches WPF (Application.Current)
    public async Task RunOperation_AccessDeniedSiteWithAutoOwnership_ElevatesAndRescans()
    {
        // Reset drops every recipient registered by earlier tests, so only view models built from
        // here on receive the messages sent below.
        WeakReferenceMessenger.Default.Reset();
        PermissionsServiceTests.MakeTenant();
        // A fresh temp subdirectory keeps this settings.json apart from any other test's file.
        var settings = new SettingsService(new SettingsRepository(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json")));
        // Auto take ownership is switched on before the view model receives the settings service,
        // so the run sees it enabled.
        await settings.SetAutoTakeOwnershipAsync(true);
        var session = new Mock<ISessionManager>();
        // Each request returns a new ClientContext built from the profile's TenantUrl, so the real
        // service gets a context it can scan.
        session.Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((TenantProfile p, CancellationToken _) => new Microsoft.SharePoint.Client.ClientContext(p.TenantUrl));
        // The real permissions service, the settings and an OwnershipElevationService are passed
        // in. This is the path on which elevation can happen.
        var vm = new PermissionsViewModel(PermissionsServiceTests.Service, Mock.Of<ISiteListService>(), session.Object,
            new NullLogger<FeatureViewModelBase>(), null, settings, new OwnershipElevationService());
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(
            new List<SiteInfo> { new(PermissionsServiceTests.C, "C") }.AsReadOnly()));
        vm.SetCurrentProfile(new TenantProfile { Name = "Test", TenantUrl = "https://contoso.sharepoint.com", ClientId = "cid" });

        // The run scans the single site C that was sent in the message above.
        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        // The only entry after elevation is the admin the elevation made, marked as auto-elevated.
        Assert.True(Assert.Single(vm.Results).WasAutoElevated);
    }

    /// <summary>
    /// This helper builds a view model whose mocked scan returns the given entries for every site.
    /// One site in the message therefore yields exactly those entries, once.
    /// </summary>
    private static PermissionsViewModel CreateViewModelWithResults(IReadOnlyList<PermissionEntry> results)
    {
        var mockPermissionsService = new Mock<IPermissionsService>();
        mockPermissionsService
            .Setup(s => s.ScanSiteAsync(It.IsAny<Microsoft.SharePoint.Client.ClientContext>(),
                It.IsAny<ScanOptions>(), It.IsAny<IProgress<OperationProgress>>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync(results.ToList());

        var mockSiteListService = new Mock<ISiteListService>();
        var mockSessionManager = new Mock<ISessionManager>();
        mockSessionManager
            .Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((Microsoft.SharePoint.Client.ClientContext)null!);

        return new PermissionsViewModel(
            mockPermissionsService.Object,
            mockSiteListService.Object,
            mockSessionManager.Object,
            new NullLogger<FeatureViewModelBase>());
    }

    [Fact]
    public void IsSimplifiedMode_Default_IsFalse()
    {
        WeakReferenceMessenger.Default.Reset();

        // The empty collection expression gives a scan that returns nothing. Only the default mode
        // is read here.
        var vm = CreateViewModelWithResults([]);

        Assert.False(vm.IsSimplifiedMode);
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the scan path touches WPF (Application.Current)
    public async Task IsSimplifiedMode_WhenToggled_RebuildsSimplifiedResults()
    {
        WeakReferenceMessenger.Default.Reset();

        // There are two entries, one Full Control at site level and one Read on a list, so the
        // simplified view has two rows to build.
        var entries = new List<PermissionEntry>
        {
            new("Site", "Test", "https://test.sharepoint.com", true, "User1", "user1@test.com", "Full Control", "Direct Permissions", "User"),
            new("List", "Docs", "https://test.sharepoint.com/docs", false, "User2", "user2@test.com", "Read", "Direct Permissions", "User"),
        };

        var vm = CreateViewModelWithResults(entries);

        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(new List<SiteInfo>
        {
            new("https://test.sharepoint.com", "Test"),
        }.AsReadOnly()));

        vm.SetCurrentProfile(new TenantProfile { Name = "Test", TenantUrl = "https://test.sharepoint.com", ClientId = "cid" });
        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        // Simplified results stay empty after a scan until the mode is turned on.
        Assert.Empty(vm.SimplifiedResults);

        // The asserts that follow read the rebuilt collections right after the setter, so the
        // rebuild happens inside the setter.
        vm.IsSimplifiedMode = true;

        // Two entries give two simplified rows. The summary count below depends on the risk
        // levels, not on the entries.
        Assert.Equal(2, vm.SimplifiedResults.Count);
        Assert.Equal(4, vm.Summaries.Count); // High, Medium, Low, ReadOnly
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the scan path touches WPF (Application.Current)
    public async Task IsDetailView_Toggle_DoesNotChangeCounts()
    {
        WeakReferenceMessenger.Default.Reset();

        var entries = new List<PermissionEntry>
        {
            new("Site", "Test", "https://test.sharepoint.com", true, "User1", "user1@test.com", "Contribute", "Direct Permissions", "User"),
        };

        var vm = CreateViewModelWithResults(entries);

        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(new List<SiteInfo>
        {
            new("https://test.sharepoint.com", "Test"),
        }.AsReadOnly()));

        vm.SetCurrentProfile(new TenantProfile { Name = "Test", TenantUrl = "https://test.sharepoint.com", ClientId = "cid" });
        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        vm.IsSimplifiedMode = true;
        var countBefore = vm.SimplifiedResults.Count;

        // Switching to the summary view and back must leave the simplified rows as they were.
        vm.IsDetailView = false;
        Assert.Equal(countBefore, vm.SimplifiedResults.Count);

        vm.IsDetailView = true;
        Assert.Equal(countBefore, vm.SimplifiedResults.Count);
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the scan path touches WPF (Application.Current)
    public async Task Summaries_ContainsCorrectRiskBreakdown()
    {
        WeakReferenceMessenger.Default.Reset();

        // Full Control, Contribute and Read are expected to map to High, Medium and Low, one entry
        // each.
        var entries = new List<PermissionEntry>
        {
            new("Site", "S1", "https://s1", true, "Admin", "admin@t.com", "Full Control", "Direct", "User"),
            new("Site", "S2", "https://s2", true, "Editor", "ed@t.com", "Contribute", "Direct", "User"),
            new("List", "L1", "https://l1", false, "Reader", "read@t.com", "Read", "Direct", "User"),
        };

        var vm = CreateViewModelWithResults(entries);

        // One site means one scan. Two sites would return the three entries twice and make each
        // count 2.
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(new List<SiteInfo>
        {
            new("https://s1", "S1"),
        }.AsReadOnly()));

        vm.SetCurrentProfile(new TenantProfile { Name = "Test", TenantUrl = "https://s1", ClientId = "cid" });
        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        vm.IsSimplifiedMode = true;

        // Single also fails if a level appears twice in Summaries.
        var high = vm.Summaries.Single(s => s.RiskLevel == RiskLevel.High);
        var medium = vm.Summaries.Single(s => s.RiskLevel == RiskLevel.Medium);
        var low = vm.Summaries.Single(s => s.RiskLevel == RiskLevel.Low);

        Assert.Equal(1, high.Count);
        Assert.Equal(1, medium.Count);
        Assert.Equal(1, low.Count);
    }

    [Fact]
    public async Task ExportHtml_ExpandsEachGroupWithItsOwnSitesMembers()
    {
        // Both sites grant their Owners and Members groups; Alice is in both groups on A, Carol owns B.
        // The accounts have no mail, which SharePoint reports as an empty Email.
        static UserData U(string name) => new() { Title = name, LoginName = name.ToLowerInvariant() + "@contoso.com", Email = "" };
        // Each site grants Owners Full Control and Members Edit, with one owner and the given
        // members.
        static SiteData Site(string url, string owner, params string[] members) => new()
        {
            Url = url,
            Users = { U("Alice"), U("Bob"), U("Carol") },
            Groups = { new() { Title = "Owners", Users = { owner } }, new() { Title = "Members", Users = members.ToList() } },
            RoleAssignments = { new() { Principal = "Owners", Roles = { "Full Control" } }, new() { Principal = "Members", Roles = { "Edit" } } },
        };
        // On site A, alice owns and alice and bob are members. On site B, carol owns and Members
        // is empty.
        StandInTenant.Current = new StandInTenant { Sites = { Site(PermissionsServiceTests.A, "alice@contoso.com", "alice@contoso.com", "bob@contoso.com"),
                                                              Site(PermissionsServiceTests.B, "carol@contoso.com") } };
        var entries = new List<PermissionEntry>();
        foreach (var url in new[] { PermissionsServiceTests.A, PermissionsServiceTests.B })
            entries.AddRange(await PermissionsServiceTests.Service.ScanSiteAsync(new ClientContext(url), new ScanOptions(), new Progress<OperationProgress>(), default));

        // What ExportHtmlAsync does after its save dialog: each site's groups resolved on that site, then the report.
        var resolver = new SharePointGroupResolver(new GraphClientFactory(new MsalClientFactory()));
        // The lookup is case-insensitive, so a key differing only in letter case from the key
        // built for a group still finds its members.
        var merged = new Dictionary<string, IReadOnlyList<ResolvedMember>>(StringComparer.OrdinalIgnoreCase);
        foreach (var url in new[] { PermissionsServiceTests.A, PermissionsServiceTests.B })
            foreach (var kv in await resolver.ResolveGroupsAsync(new ClientContext(url), "cid", new[] { "Owners", "Members" }, default))
                merged[PermissionHtmlFragments.GroupMembersKey(url, kv.Key)] = kv.Value;
        // No second argument is passed, and the resolved members come from the merged map.
        var html = new HtmlExportService().BuildHtml(entries, null, merged);

        // The angle brackets are HTML-escaped. The address shown matches the LoginName that U
        // builds, since Email is empty. A cell holding only Alice shows that A's Owners group was
        // not mixed with Carol from B.
        Assert.Contains(">Alice &lt;alice@contoso.com&gt;</td>", html);
        // A's Members cell lists both members, joined by a bullet entity in the group's order.
        Assert.Contains(">Alice &lt;alice@contoso.com&gt; &bull; Bob &lt;bob@contoso.com&gt;</td>", html);
    }
}
