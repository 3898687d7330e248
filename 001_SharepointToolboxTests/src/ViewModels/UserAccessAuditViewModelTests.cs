/*
 * Tests drive UserAccessAuditViewModel the way the UI would. They select users, broadcast the
 * global site list through WeakReferenceMessenger, run the operation with TestRunOperationAsync,
 * then inspect Results, the summary counts and whether export is enabled. Two tests use a real
 * UserAccessAuditService built on PermissionsServiceTests data, with a mocked session manager that
 * hands out a ClientContext for the profile's URL. One of those also writes CSV and HTML exports
 * split by user. The other tests mock the audit service so it returns prepared entries. Users and
 * sites must be in place before the run, because without a sites message the audit is never
 * called.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.Tests.Services;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;
using CommunityToolkit.Mvvm.Messaging;

namespace SharepointToolbox.Tests.ViewModels;

/// <summary>
/// xUnit never runs tests in the same collection in parallel, so no other test in this collection
/// sends messages on the default messenger at the same time.
/// </summary>
[Collection("StandInTenant")]
public class UserAccessAuditViewModelTests
{
    public UserAccessAuditViewModelTests()
    {
        // xUnit builds a new instance for each test, so this runs before every test. It
        // unregisters everything on the process-wide default messenger, so view models from
        // earlier tests don't react to the messages sent here.
        WeakReferenceMessenger.Default.Reset();
    }

    /// <summary>
    /// Each entry is a direct Read grant on the "Docs" list. Only the login, the site URL and the
    /// high-privilege flag vary, and ObjectUrl is the site URL with "/Docs" added.
    /// </summary>
    private static UserAccessEntry MakeEntry(
        string userLogin = "alice@contoso.com",
        string siteUrl = "https://contoso.sharepoint.com",
        bool isHighPrivilege = false) =>
        new(
            UserDisplayName: "Alice",
            UserLogin: userLogin,
            SiteUrl: siteUrl,
            SiteTitle: "Contoso",
            ObjectType: "List",
            ObjectTitle: "Docs",
            ObjectUrl: siteUrl + "/Docs",
            PermissionLevel: "Read",
            AccessType: AccessType.Direct,
            GrantedThrough: "Direct Permissions",
            IsHighPrivilege: isHighPrivilege,
            IsExternalUser: false);

    /// <summary>
    /// The UPN fills both the second and the third positional field of the result.
    /// </summary>
    private static GraphUserResult MakeUser(string display = "Alice Smith", string upn = "alice@contoso.com")
        => new(display, upn, upn);

    /// <summary>
    /// The audit mock returns auditResult, or an empty array, for any arguments. The search and
    /// session mocks have no setups. Branding and directory are passed as null.
    /// </summary>
    private static (UserAccessAuditViewModel vm, Mock<IUserAccessAuditService> auditMock, Mock<IGraphUserSearchService> searchMock)
        CreateViewModel(IReadOnlyList<UserAccessEntry>? auditResult = null)
    {
        var auditMock = new Mock<IUserAccessAuditService>();
        auditMock.Setup(s => s.AuditUsersAsync(
                It.IsAny<ISessionManager>(), It.IsAny<TenantProfile>(),
                It.IsAny<IReadOnlyList<string>>(), It.IsAny<IReadOnlyList<SiteInfo>>(),
                It.IsAny<ScanOptions>(), It.IsAny<IProgress<OperationProgress>>(),
                It.IsAny<CancellationToken>()))
            .ReturnsAsync(auditResult ?? Array.Empty<UserAccessEntry>());

        var searchMock = new Mock<IGraphUserSearchService>();
        var sessionManager = new Mock<ISessionManager>();

        var vm = new UserAccessAuditViewModel(
            auditMock.Object, searchMock.Object, sessionManager.Object,
            NullLogger<FeatureViewModelBase>.Instance,
            branding: null,
            directory: null);

        // Setting the field directly gives the view model a tenant without sending a
        // TenantSwitchedMessage, which would also clear its state.
        vm._currentProfile = new TenantProfile
        {
            Name = "Test",
            TenantUrl = "https://contoso.sharepoint.com",
            ClientId = "test-client-id",
        };

        return (vm, auditMock, searchMock);
    }

    // ---- RunOperationAsync test cases ----

    [Fact]
    public async Task RunOperation_AuditsSelectedUsersOverStandInSites_ThenExportsByUser()
    {
        // Dave holds access through a group on site A and directly on site B; Erin holds none.
        PermissionsServiceTests.MakeTenant();
        var session = new Mock<ISessionManager>();
        // The ReturnsAsync lambda receives the call's arguments, so every context is built from
        // the TenantUrl of the profile that was passed in.
        session.Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((TenantProfile p, CancellationToken _) => new Microsoft.SharePoint.Client.ClientContext(p.TenantUrl));
        var vm = new UserAccessAuditViewModel(new UserAccessAuditService(PermissionsServiceTests.Service),
            Mock.Of<IGraphUserSearchService>(), session.Object, NullLogger<FeatureViewModelBase>.Instance)
        { _currentProfile = new TenantProfile { Name = "Test", TenantUrl = "https://contoso.sharepoint.com", ClientId = "cid" } };
        // Users go in through AddUserCommand, the same path the UI uses, rather than through
        // SelectedUsers.Add as in the mocked tests.
        vm.AddUserCommand.Execute(MakeUser("Dave", "dave@contoso.com"));
        vm.AddUserCommand.Execute(MakeUser("Erin", "erin@contoso.com"));
        // The view model takes the sites to scan from this broadcast, here sites A and B.
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(new List<SiteInfo>
            { new(PermissionsServiceTests.A, "Site A"), new(PermissionsServiceTests.B, "Site B") }.AsReadOnly()));

        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        // The order is group access on Site A and its Documents list, then direct access on Site
        // B. Erin holds no access, so she adds no rows.
        Assert.Equal(new[] { ("Site A", "Site A", AccessType.Group), ("Site A", "Documents", AccessType.Group), ("Site B", "Site B", AccessType.Direct) },
            vm.Results.Select(r => (r.SiteTitle, r.ObjectTitle, r.AccessType)));
        Assert.All(vm.Results, r => Assert.Equal("dave@contoso.com", r.UserLogin));
        // The three rows span two distinct sites, A and B, and exactly one of them is flagged as
        // high privilege.
        Assert.Equal((3, 2, 1), (vm.TotalAccessCount, vm.SitesCount, vm.HighPrivilegeCount));

        // The exports as the view model calls them, split by user: one CSV and one HTML, for Dave.
        var dir = Directory.CreateTempSubdirectory().FullName;
        await new UserAccessCsvExportService().WriteAsync(vm.FilteredResults, Path.Combine(dir, "access.csv"), ReportSplitMode.ByUser, default);
        await new UserAccessHtmlExportService().WriteAsync(vm.FilteredResults, Path.Combine(dir, "access.html"),
            ReportSplitMode.ByUser, HtmlSplitLayout.SeparateFiles, default);
        // ByUser mode names each file after the base name and the user, so exactly one CSV must
        // match Dave.
        var csv = System.IO.File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "access_dave*.csv")));
        // Every field in the CSV is quoted, in this order: site title, object type, object title,
        // URL, permission level and access type.
        Assert.Contains("\"Site B\",\"Site\",\"Site B\",\"https://contoso.sharepoint.com/sites/B\",\"Full Control\",\"Direct\"", csv);
        Assert.Contains("\"Edit\",\"Group\",\"SharePoint Group: A Members\"", csv);
        var html = System.IO.File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "access_dave*.html")));
        Assert.Contains("SharePoint Group: A Members", html);
        // Erin's login must not appear anywhere in Dave's HTML report.
        Assert.DoesNotContain("erin", html);
        // Two files in total, one CSV and one HTML for Dave, prove that no file was written for
        // Erin.
        Assert.Equal(2, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public async Task RunOperation_UserWhoseLoginEndsAnothers_GetsNoneOfTheirAccess()
    {
        // Ave holds no access; "ave@contoso.com" is the end of Dave's login, who holds three grants.
        PermissionsServiceTests.MakeTenant();
        var session = new Mock<ISessionManager>();
        session.Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((TenantProfile p, CancellationToken _) => new Microsoft.SharePoint.Client.ClientContext(p.TenantUrl));
        var vm = new UserAccessAuditViewModel(new UserAccessAuditService(PermissionsServiceTests.Service),
            Mock.Of<IGraphUserSearchService>(), session.Object, NullLogger<FeatureViewModelBase>.Instance)
        { _currentProfile = new TenantProfile { Name = "Test", TenantUrl = "https://contoso.sharepoint.com", ClientId = "cid" } };
        vm.AddUserCommand.Execute(MakeUser("Ave", "ave@contoso.com"));
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(new List<SiteInfo>
            { new(PermissionsServiceTests.A, "Site A"), new(PermissionsServiceTests.B, "Site B") }.AsReadOnly()));

        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        Assert.Empty(vm.Results);
    }

    [Fact]
    public async Task RunOperation_calls_AuditUsersAsync()
    {
        // The default setup returns an empty result, which is enough because only the call itself
        // is checked.
        var (vm, auditMock, _) = CreateViewModel();
        vm.SelectedUsers.Add(MakeUser());

        WeakReferenceMessenger.Default.Send(
            new GlobalSitesChangedMessage(new List<SiteInfo> { new SiteInfo("https://contoso.sharepoint.com", "Contoso") }.AsReadOnly()));

        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        auditMock.Verify(s => s.AuditUsersAsync(
            It.IsAny<ISessionManager>(), It.IsAny<TenantProfile>(),
            It.IsAny<IReadOnlyList<string>>(), It.IsAny<IReadOnlyList<SiteInfo>>(),
            It.IsAny<ScanOptions>(), It.IsAny<IProgress<OperationProgress>>(),
            It.IsAny<CancellationToken>()), Times.Once);
    }

    [Fact]
    public async Task RunOperation_populates_results()
    {
        var entries = new List<UserAccessEntry>
        {
            MakeEntry("alice@contoso.com", "https://contoso.sharepoint.com", isHighPrivilege: false),
            MakeEntry("bob@contoso.com", "https://contoso.sharepoint.com", isHighPrivilege: false),
        };
        // Only Alice is selected, yet two rows are expected, so the view model shows whatever the
        // service returns without filtering again by the selected users.
        var (vm, _, _) = CreateViewModel(entries);
        vm.SelectedUsers.Add(MakeUser());

        WeakReferenceMessenger.Default.Send(
            new GlobalSitesChangedMessage(new List<SiteInfo> { new SiteInfo("https://contoso.sharepoint.com", "Contoso") }.AsReadOnly()));

        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        Assert.Equal(2, vm.Results.Count);
    }

    /// <summary>
    /// There are three entries in total. SitesCount counts the distinct SiteUrl values, s1 and s2,
    /// so it is 2, even though the broadcast listed a single site. HighPrivilegeCount is 2: Alice
    /// on s1 and Bob on s1.
    /// </summary>
    [Fact]
    public async Task RunOperation_updates_summary_properties()
    {
        var entries = new List<UserAccessEntry>
        {
            MakeEntry("alice@contoso.com", "https://contoso.sharepoint.com/sites/s1", isHighPrivilege: true),
            MakeEntry("alice@contoso.com", "https://contoso.sharepoint.com/sites/s2", isHighPrivilege: false),
            MakeEntry("bob@contoso.com", "https://contoso.sharepoint.com/sites/s1", isHighPrivilege: true),
        };
        var (vm, _, _) = CreateViewModel(entries);
        vm.SelectedUsers.Add(MakeUser());

        WeakReferenceMessenger.Default.Send(
            new GlobalSitesChangedMessage(new List<SiteInfo> { new SiteInfo("https://contoso.sharepoint.com", "Contoso") }.AsReadOnly()));

        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        Assert.Equal(3, vm.TotalAccessCount);
        Assert.Equal(2, vm.SitesCount);
        Assert.Equal(2, vm.HighPrivilegeCount);
    }

    [Fact]
    public async Task OnTenantSwitched_resets_state()
    {
        var entries = new List<UserAccessEntry>
        {
            MakeEntry("alice@contoso.com", "https://contoso.sharepoint.com", isHighPrivilege: false),
        };
        var (vm, _, _) = CreateViewModel(entries);
        vm.SelectedUsers.Add(MakeUser());

        WeakReferenceMessenger.Default.Send(
            new GlobalSitesChangedMessage(new List<SiteInfo> { new SiteInfo("https://contoso.sharepoint.com", "Contoso") }.AsReadOnly()));

        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        Assert.NotEmpty(vm.Results);
        Assert.NotEmpty(vm.SelectedUsers);

        var newProfile = new TenantProfile
        {
            Name = "NewTenant",
            TenantUrl = "https://newtenant.sharepoint.com",
            ClientId = "new-client-id",
        };
        // Sending the switch message must synchronously clear the results, the selected users and
        // the filter text.
        WeakReferenceMessenger.Default.Send(new TenantSwitchedMessage(newProfile));

        Assert.Empty(vm.Results);
        Assert.Empty(vm.SelectedUsers);
        Assert.Empty(vm.FilterText);
    }

    [Fact]
    public async Task RunOperation_fails_gracefully_without_global_sites()
    {
        // No sites message is sent, and the messenger was reset in the constructor, so the view
        // model has no sites to scan.
        var (vm, auditMock, _) = CreateViewModel();
        vm.SelectedUsers.Add(MakeUser());

        // The run must return without throwing, or the test would fail here before the Verify.
        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        auditMock.Verify(s => s.AuditUsersAsync(
            It.IsAny<ISessionManager>(), It.IsAny<TenantProfile>(),
            It.IsAny<IReadOnlyList<string>>(), It.IsAny<IReadOnlyList<SiteInfo>>(),
            It.IsAny<ScanOptions>(), It.IsAny<IProgress<OperationProgress>>(),
            It.IsAny<CancellationToken>()), Times.Never);
    }

    [Fact]
    public void CanExport_false_when_no_results()
    {
        // Nothing has run, so there are no results and both export commands must report that they
        // cannot execute.
        var (vm, _, _) = CreateViewModel();

        Assert.Empty(vm.Results);
        Assert.False(vm.ExportCsvCommand.CanExecute(null));
        Assert.False(vm.ExportHtmlCommand.CanExecute(null));
    }

    [Fact]
    public async Task CanExport_true_when_has_results()
    {
        var entries = new List<UserAccessEntry>
        {
            MakeEntry("alice@contoso.com", "https://contoso.sharepoint.com", isHighPrivilege: false),
        };
        var (vm, _, _) = CreateViewModel(entries);
        vm.SelectedUsers.Add(MakeUser());

        WeakReferenceMessenger.Default.Send(
            new GlobalSitesChangedMessage(new List<SiteInfo> { new SiteInfo("https://contoso.sharepoint.com", "Contoso") }.AsReadOnly()));

        // After a run that yields one entry, the export commands' CanExecute must turn true.
        await vm.TestRunOperationAsync(CancellationToken.None, new Progress<OperationProgress>());

        Assert.NotEmpty(vm.Results);
        Assert.True(vm.ExportCsvCommand.CanExecute(null));
        Assert.True(vm.ExportHtmlCommand.CanExecute(null));
    }
}
