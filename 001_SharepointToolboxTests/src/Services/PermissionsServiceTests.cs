/*
 * Runs PermissionsService over an in-memory tenant that MakeTenant installs in
 * StandInTenant.Current, then checks the entries and the CSV and HTML reports built from them.
 * Every test rebuilds the tenant first because it is a shared static; the StandInTenant collection
 * makes xUnit run these tests one after another. ScanAsync scans each URL with its own
 * ClientContext and concatenates the entries. The three tests cover the default options, the
 * inherited, folders and subsites switches, and a refused site that scans after
 * OwnershipElevationService.ElevateAsync.
 */
using SharePointStandIn;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// PermissionsServiceTests — interface and behavior tests for IPermissionsService, over a tenant of
/// the SharePoint stand-in.
/// </summary>
[Collection("StandInTenant")]
public class PermissionsServiceTests
{
    /// <summary>
    /// A and B are scanned normally; C is marked AccessDenied in MakeTenant.
    /// </summary>
    internal const string A = "https://contoso.sharepoint.com/sites/A", B = "https://contoso.sharepoint.com/sites/B",
        C = "https://contoso.sharepoint.com/sites/C";
    /// <summary>
    /// ReportsId is both the Reports folder's UniqueId and the item id inside LinkGroup's name. The
    /// Guid is new on each run, so nothing may depend on its value.
    /// </summary>
    private static readonly Guid ReportsId = Guid.NewGuid();
    /// <summary>
    /// LinkGroup is built as SharingLinks.&lt;folder id&gt;.OrganizationView.&lt;guid&gt;. The
    /// first test expects its entry to report link type OrganizationView and to point at the
    /// Reports folder.
    /// </summary>
    private static readonly string LinkGroup = $"SharingLinks.{ReportsId}.OrganizationView.{Guid.NewGuid()}";

    // As App.RegisterServices joins it.
    internal static readonly PermissionsService Service = new(new SystemGroupTargetResolver());

    private static UserData U(string name) => new() { Title = name, LoginName = name.ToLowerInvariant() + "@contoso.com" };

    /// <summary>
    /// Site A: unique permissions on the web, its library and the library's Reports folder (a group
    /// of three, a direct user, a sharing-links group); Archive and the Team subsite inherit. Site B:
    /// Dave, also in the group on A, directly. Site C refuses everyone who is not its admin.
    /// </summary>
    internal static void MakeTenant() => StandInTenant.Current = new StandInTenant
    {
        Sites =
        {
            new SiteData
            {
                Url = A, Title = "Site A", Users = { U("Alice"), U("Bob"), U("Carol"), U("Dave") },
                Groups = { new() { Title = "A Members", Users = { "alice@contoso.com", "bob@contoso.com", "dave@contoso.com" } },
                           new() { Title = LinkGroup, Users = { "carol@contoso.com" } } },
                RoleAssignments = { new() { Principal = "A Members", Roles = { "Edit" } } },
                Lists =
                {
                    new ListData
                    {
                        Title = "Documents", Name = "Shared Documents", HasUniqueRoleAssignments = true,
                        RoleAssignments = { new() { Principal = "A Members", Roles = { "Edit" } },
                                            new() { Principal = "carol@contoso.com", Roles = { "Contribute" } },
                                            new() { Principal = LinkGroup, Roles = { "Limited Access" } } },
                        Folders = { new() { Name = "Reports", UniqueId = ReportsId, HasUniqueRoleAssignments = true,
                                            RoleAssignments = { new() { Principal = LinkGroup, Roles = { "Read" } } } },
                                    new() { Name = "Archive" } },
                    },
                },
                Subsites = { new SiteData { Url = A + "/team", Title = "Team", HasUniqueRoleAssignments = false } },
            },
            new SiteData { Url = B, Title = "Site B", Users = { U("Dave") },
                           RoleAssignments = { new() { Principal = "dave@contoso.com", Roles = { "Full Control" } } } },
            new SiteData { Url = C, Title = "Site C", AccessDenied = true },
        },
    };

    /// <summary>
    /// Results are appended in argument order. The progress sink is discarded and no cancellation
    /// is requested.
    /// </summary>
    private static async Task<List<PermissionEntry>> ScanAsync(ScanOptions options, params string[] urls)
    {
        var entries = new List<PermissionEntry>();
        foreach (var url in urls)
            entries.AddRange(await Service.ScanSiteAsync(new ClientContext(url), options, new Progress<OperationProgress>(), default));
        return entries;
    }

    [Fact]
    public async Task ScanSiteAsync_ReturnsPermissionEntries_ForMockedSite()
    {
        MakeTenant();
        // The options the view model builds by default; two sites, then both reports split by site.
        var entries = await ScanAsync(new ScanOptions(IncludeInherited: false, ScanFolders: true, FolderDepth: 1, IncludeSubsites: false), A, B);

        // Five entries: A Members on the web, A Members and Carol on the library, the link group
        // on Reports, and Dave on B. The link group's Limited Access on the library yields no
        // entry of its own, Archive inherits and subsites are off.
        Assert.Equal(5, entries.Count);
        Assert.DoesNotContain(entries, e => e.Title == "Archive");
        var link = Assert.Single(entries, e => e.SharingLinkType == "OrganizationView");
        Assert.Equal(("Folder", "SharePointGroup", "Reports", A + "/Shared Documents/Reports"),
            (link.ObjectType, link.PrincipalType, link.TargetLabel, link.TargetUrl));

        // A fresh temp folder keeps runs apart; BySite is expected to split output into files
        // suffixed _A and _B.
        var dir = Directory.CreateTempSubdirectory().FullName;
        await new CsvExportService().WriteAsync(entries, Path.Combine(dir, "perms.csv"), ReportSplitMode.BySite, default);
        await new HtmlExportService().WriteAsync(entries, Path.Combine(dir, "perms.html"), ReportSplitMode.BySite,
            HtmlSplitLayout.SeparateFiles, default, hideSystemGroupRaw: true);

        // The group's grants on the web and the library share one row; then Carol and the link.
        var csvA = System.IO.File.ReadAllLines(Path.Combine(dir, "perms_A.csv"));
        // Header plus three rows.
        Assert.Equal(4, csvA.Length);
        // The merged row names both objects it covers, joined as "Site A | Documents".
        Assert.StartsWith("\"Site\",\"Site A | Documents\",", csvA[1]);
        Assert.Contains("\"SharePoint Group: A Members\"", csvA[1]);
        Assert.Contains("\"Dave\",\"dave@contoso.com\",\"User\",\"Full Control\"", System.IO.File.ReadAllText(Path.Combine(dir, "perms_B.csv")));
        var htmlA = System.IO.File.ReadAllText(Path.Combine(dir, "perms_A.html"));
        // With hideSystemGroupRaw the link group is shown as "Org link · View" instead of its raw
        // name. Site B's Dave must stay out of site A's page.
        Assert.Contains("Org link · View", htmlA);
        Assert.DoesNotContain(LinkGroup, htmlA);
        Assert.DoesNotContain("Dave", htmlA);
    }

    [Fact]
    public async Task ScanSiteAsync_HonoursInheritedFoldersAndSubsitesOptions()
    {
        MakeTenant();
        // Inherited entries and subsites are on and folders are off. The Reports folder must not
        // appear despite its unique permissions, and the inheriting Team subsite must appear.
        var entries = await ScanAsync(new ScanOptions(IncludeInherited: true, ScanFolders: false, FolderDepth: 1, IncludeSubsites: true), A);

        Assert.DoesNotContain(entries, e => e.ObjectType == "Folder");
        var team = Assert.Single(entries, e => e.Url == A + "/team");
        // The subsite's one entry shows the parent's group and is flagged as not unique.
        Assert.Equal(("A Members", false), (team.Users, team.HasUniquePermissions));
    }

    [Fact]
    public async Task ScanSiteAsync_AccessDeniedSite_ScansAfterOwnershipElevation()
    {
        MakeTenant();
        var options = new ScanOptions();
        // Before elevation, a scan of C with default options must throw
        // ServerUnauthorizedAccessException.
        await Assert.ThrowsAsync<Microsoft.SharePoint.Client.ServerUnauthorizedAccessException>(() => ScanAsync(options, C));

        // What the view model does on access denied with auto-ownership on, then its rescan.
        var admin = new ClientContext(SharepointToolbox.ViewModels.Tabs.PermissionsViewModel.DeriveAdminUrl("https://contoso.sharepoint.com"));
        // Elevation runs through a context on the admin URL derived from the tenant root, not
        // through C's own context.
        await new OwnershipElevationService().ElevateAsync(admin, C, string.Empty, default);
        var entry = Assert.Single(await ScanAsync(options, C));

        // After elevation C yields exactly one entry: the admin login, granted as Site Collection
        // Administrator.
        Assert.Equal(("admin@contoso.onmicrosoft.com", "Site Collection Administrator", C), (entry.UserLogins, entry.GrantedThrough, entry.Url));
    }
}
