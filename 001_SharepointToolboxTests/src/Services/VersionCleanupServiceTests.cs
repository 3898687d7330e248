using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Moq;
using SharepointToolbox.Core.Messages;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;
using SharePointStandIn;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// The Versions tab's job from the first call its view model makes into the services: the
/// cleanup on one global site with the options the view model builds, then the HTML report.
/// </summary>
[Collection("StandInTenant")]
public class VersionCleanupServiceTests
{
    private const string SiteUrl = "https://contoso.sharepoint.com/sites/hr";

    // Six entries in the version history (IDs 1 = oldest .. 6 = newest, 10 bytes per ID); the
    // current version comes on top of them.
    private static FileData MakeFile(string name) => new()
    {
        Name = name,
        Length = 1000,
        Versions = Enumerable.Range(1, 6).Select(i => new VersionData
        {
            ID = i, VersionLabel = $"{i}.0", Created = new DateTime(2024, 1, i), Size = 10 * i,
        }).ToList(),
    };

    private static (FileData Report, FileData Budget, FileData Page, FileData Archived) MakeTenant()
    {
        var report = MakeFile("Report.docx");
        var budget = MakeFile("Budget.xlsx");
        var page = MakeFile("Home.aspx");
        var archived = MakeFile("Old.pdf");
        StandInTenant.Current = new StandInTenant
        {
            Sites =
            {
                new SiteData
                {
                    Url = SiteUrl, Title = "HR",
                    Lists =
                    {
                        new ListData
                        {
                            Title = "Documents", Name = "Shared Documents",
                            Files = { report, page },
                            Folders = { new FolderData { Name = "Sub", Files = { budget } } },
                        },
                        new ListData { Title = "Archive", Files = { archived } },
                    },
                },
            },
        };
        return (report, budget, page, archived);
    }

    private static async Task<IReadOnlyList<VersionCleanupResult>> RunAsync(VersionCleanupOptions options)
    {
        // The view model opens the site with its URL trimmed of a trailing slash.
        var ctx = new ClientContext(SiteUrl.TrimEnd('/'));
        var service = new VersionCleanupService(NullLogger<VersionCleanupService>.Instance);
        return await service.DeleteOldVersionsAsync(ctx, options, new Progress<OperationProgress>(), CancellationToken.None);
    }

    [Fact]
    public async Task KeepLastTwoAndFirst_DeletesMiddleVersions_ReportsPerFile()
    {
        var (report, budget, page, archived) = MakeTenant();
        // As the view model builds it: SelectedLibraries, KeepLast, KeepFirstVersion.
        var options = new VersionCleanupOptions(new List<string> { "Documents" }, 2, true);

        var results = await RunAsync(options);

        Assert.Equal(new[] { 1, 5, 6 }, report.Versions.Select(v => v.ID).Order());
        Assert.Equal(new[] { 1, 5, 6 }, budget.Versions.Select(v => v.ID).Order());
        Assert.Equal(6, page.Versions.Count);     // .aspx is not a supported file type
        Assert.Equal(6, archived.Versions.Count); // Archive was not selected

        Assert.Equal(2, results.Count);
        var row = Assert.Single(results, r => r.FileName == "Budget.xlsx");
        Assert.Equal(SiteUrl, row.SiteUrl);
        Assert.Equal("Documents", row.Library);
        Assert.Equal("/sites/hr/Shared Documents/Sub/Budget.xlsx", row.FileServerRelativeUrl);
        Assert.Equal((6, 3, 3, 90L), (row.VersionsBefore, row.VersionsDeleted, row.VersionsRemaining, row.BytesFreed));
        Assert.All(results, r => Assert.Null(r.Error));

        var html = new VersionCleanupHtmlExportService().BuildHtml(results);
        Assert.Contains("<td>/sites/hr/Shared Documents/Report.docx</td>", html);
        Assert.Contains("<td>Budget.xlsx</td>", html);
        Assert.DoesNotContain("Home.aspx", html);
        Assert.Contains("<span class=\"value\">6</span>", html); // versions deleted in all
        Assert.Contains("<span class=\"value\">180 B</span>", html); // space freed in all
    }

    [Fact]
    public async Task KeepLastZero_NoLibraryChosen_EmptiesHistoryOfEveryLibrary()
    {
        var (report, _, page, archived) = MakeTenant();
        // No library picked: the header reads "All libraries" and every library is cleaned.
        var options = new VersionCleanupOptions(new List<string>(), 0, false);

        var results = await RunAsync(options);

        Assert.Empty(report.Versions);
        Assert.Empty(archived.Versions);
        Assert.Equal(6, page.Versions.Count);
        Assert.Equal(3, results.Count);
        Assert.All(results, r => Assert.Equal((6, 6, 0, 210L), (r.VersionsBefore, r.VersionsDeleted, r.VersionsRemaining, r.BytesFreed)));
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the run path touches WPF (Application.Current)
    public async Task RunCommand_CleansTheGlobalSite_FillsResultsAndTotals()
    {
        var (report, _, _, _) = MakeTenant();
        var sessions = new Mock<ISessionManager>();
        sessions.Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((TenantProfile p, CancellationToken _) => new ClientContext(p.TenantUrl));
        var vm = new VersionCleanupViewModel(
            new VersionCleanupService(NullLogger<VersionCleanupService>.Instance), sessions.Object,
            new VersionCleanupHtmlExportService(), Mock.Of<IBrandingService>(), NullLogger<FeatureViewModelBase>.Instance)
        {
            KeepLast = 2, KeepFirstVersion = true,
        };
        WeakReferenceMessenger.Default.Send(new TenantSwitchedMessage(new TenantProfile
        {
            Name = "Contoso", TenantUrl = "https://contoso.sharepoint.com", ClientId = "cid",
        }));
        WeakReferenceMessenger.Default.Send(new GlobalSitesChangedMessage(new List<SiteInfo> { new(SiteUrl + "/", "HR") }));

        await vm.RunCommand.ExecuteAsync(null);

        sessions.Verify(s => s.GetOrCreateContextAsync(It.Is<TenantProfile>(p => p.TenantUrl == SiteUrl), It.IsAny<CancellationToken>()));
        Assert.Equal(3, report.Versions.Count);
        Assert.Equal(3, vm.Results.Count); // every library, the .aspx page left out
        Assert.Equal((3, 9, 270L), (vm.TotalFilesAffected, vm.TotalVersionsDeleted, vm.TotalBytesFreed));
    }
}
