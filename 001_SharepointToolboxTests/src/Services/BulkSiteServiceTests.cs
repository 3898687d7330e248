/*
 * Runs BulkSiteService.CreateSitesAsync twice. First it takes the BulkSitesViewModel's embedded
 * example CSV against an empty StandInTenant with four users. Then it takes a single
 * communication-site row from an admin-center context. Each run checks the created site URLs and
 * the owners and members placed in each site's groups.
 */
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Tabs;
using SharePointStandIn;

namespace SharepointToolbox.Tests.Services;

[Collection("StandInTenant")]
public class BulkSiteServiceTests
{
    [Fact]
    public async Task CreateSitesAsync_ExampleCsv_CreatesTeamAndCommunicationSitesWithTheirPeople()
    {
        // The tab's embedded example, found by name suffix as LoadExampleCommand does.
        var assembly = typeof(BulkSitesViewModel).Assembly;
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("bulk_create_sites.csv"));
        var preview = new CsvValidationService().ParseAndValidateSites(assembly.GetManifestResourceStream(name)!);
        // Every example row must pass validation, because all of them go to the service below
        // without filtering on IsValid.
        Assert.All(preview, r => Assert.True(r.IsValid));

        var tenant = new StandInTenant();
        foreach (var who in new[] { "alice", "bob", "carol", "dave" })
            tenant.Users.Add(new UserData { Title = who, LoginName = $"{who}@contoso.com", Email = $"{who}@contoso.com" });
        StandInTenant.Current = tenant;

        // The view model hands over the context of the profile's tenant URL.
        var summary = await new BulkSiteService().CreateSitesAsync(
            new ClientContext("https://contoso.sharepoint.com"), preview.Select(r => r.Record).ToList(),
            new Progress<OperationProgress>(), CancellationToken.None);

        // The three created sites are project-alpha, company-news and hr-portal, each checked
        // below through its Owners and Members groups named after the site title.
        Assert.Equal(3, summary.SuccessCount);
        List<string> Group(string url, string title) =>
            tenant.Sites.Single(s => s.Url == "https://contoso.sharepoint.com/sites/" + url).Groups.Single(g => g.Title == title).Users;
        Assert.Equal(["alice@contoso.com", "bob@contoso.com"], Group("project-alpha", "Project Alpha Owners"));
        Assert.Equal(["carol@contoso.com", "dave@contoso.com"], Group("project-alpha", "Project Alpha Members"));
        Assert.Contains("alice@contoso.com", Group("company-news", "Company News Owners"));
        Assert.Equal(["carol@contoso.com"], Group("company-news", "Company News Members"));
        // No alias: the URL comes from the name.
        Assert.Contains("bob@contoso.com", Group("hr-portal", "HR Portal Owners"));
    }

    [Fact]
    public async Task CreateSitesAsync_AdminCenterContext_CreatesCommunicationSiteOnTenantRoot()
    {
        var tenant = new StandInTenant();
        StandInTenant.Current = tenant;

        // The context's host is contoso-admin.sharepoint.com, while the row's alias "news" must
        // still give a site under contoso.sharepoint.com/sites/.
        var summary = await new BulkSiteService().CreateSitesAsync(
            new ClientContext("https://contoso-admin.sharepoint.com"),
            [new BulkSiteRow { Name = "News", Alias = "news", Type = "Communication" }],
            new Progress<OperationProgress>(), CancellationToken.None);

        Assert.Equal(1, summary.SuccessCount);
        // The tenant starts with no sites, so this single URL is the only site created, and
        // nothing is made on the admin host.
        Assert.Equal(["https://contoso.sharepoint.com/sites/news"], tenant.Sites.Select(s => s.Url));
    }
}
