/*
 * Runs BulkMemberService.AddMembersAsync on the BulkMembersViewModel's embedded example CSV
 * against a StandInTenant with a root site and a Marketing site. It checks that each of the four
 * valid rows lands in its expected group, and that an extra row naming a missing group fails on
 * its own without stopping the rest.
 */
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Tabs;
using SharePointStandIn;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// StandInTenant.Current is static, so every test class that sets it joins this xUnit collection,
/// and tests in one collection do not run in parallel.
/// </summary>
[Collection("StandInTenant")]
public class BulkMemberServiceTests
{
    [Fact]
    public async Task AddMembersAsync_ExampleCsv_AddsEachPersonToTheRowsGroup()
    {
        // The tab's embedded example, found by name suffix as LoadExampleCommand does.
        var assembly = typeof(BulkMembersViewModel).Assembly;
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("bulk_add_members.csv"));
        var preview = new CsvValidationService().ParseAndValidateMembers(assembly.GetManifestResourceStream(name)!);
        var rows = preview.Where(r => r.IsValid).Select(r => r.Record).ToList();
        Assert.Equal(4, rows.Count);
        // erin is registered as a user below, so EnsureUser succeeds and this row fails only at
        // the group lookup; with no GroupUrl it runs on the root context.
        rows.Add(new BulkMemberRow { GroupName = "No Such Group", Email = "erin@contoso.com", Role = "Member" });

        var root = new SiteData { Url = "https://contoso.sharepoint.com", Title = "Intranet", Groups = { new GroupData { Title = "Intranet Editors" } } };
        var marketing = new SiteData
        {
            Url = "https://contoso.sharepoint.com/sites/Marketing", Title = "Marketing",
            AssociatedOwnerGroup = "Marketing Owners", AssociatedMemberGroup = "Marketing Members",
            Groups = { new GroupData { Title = "Marketing Owners" }, new GroupData { Title = "Marketing Members" }, new GroupData { Title = "Marketing Visitors" } },
        };
        var tenant = new StandInTenant { Sites = { root, marketing } };
        foreach (var who in new[] { "alice", "bob", "carol", "dave", "erin" })
            tenant.Users.Add(new UserData { Title = who, LoginName = $"{who}@contoso.com", Email = $"{who}@contoso.com" });
        StandInTenant.Current = tenant;

        // The view model hands over the tenant-root context of the profile and its client id.
        var summary = await new BulkMemberService().AddMembersAsync(
            new ClientContext("https://contoso.sharepoint.com"), "client-id", rows, new Progress<OperationProgress>(), CancellationToken.None);

        Assert.Equal(4, summary.SuccessCount);
        // Four successes and one failure account for all five rows; the failure keeps its row in
        // Item and names the group in its message.
        var failed = Assert.Single(summary.FailedItems);
        Assert.Equal("No Such Group", failed.Item!.GroupName);
        Assert.Contains("No Such Group", failed.ErrorMessage);

        List<string> Members(SiteData site, string group) => site.Groups.Single(g => g.Title == group).Users;
        Assert.Equal(["alice@contoso.com"], Members(marketing, "Marketing Members"));
        Assert.Equal(["bob@contoso.com"], Members(marketing, "Marketing Owners"));
        Assert.Equal(["carol@contoso.com"], Members(marketing, "Marketing Visitors"));
        Assert.Equal(["dave@contoso.com"], Members(root, "Intranet Editors"));
    }
}
