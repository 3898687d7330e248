/*
 * Drives SitePickerDialogLogic over a real SiteListService whose mocked session manager hands out
 * a ClientContext for whatever profile URL it gets. LoadAsync lists the tenant's sites with their
 * storage, and the static ApplyFilter narrows them by text, size bounds and kind. A user who is
 * not a tenant admin gets an InvalidOperationException instead of a list.
 */
using Microsoft.SharePoint.Client;
using Moq;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Dialogs;
using SharePointStandIn;

namespace SharepointToolbox.Tests.ViewModels;

/// <summary>
/// The site picker's logic over the real SiteListService and the SharePoint stand-in's tenant.
/// </summary>
[Collection("StandInTenant")]
public class SitePickerDialogLogicTests
{
    private static readonly TenantProfile Profile =
        new() { Name = "Contoso", TenantUrl = "https://contoso.sharepoint.com", ClientId = "clientId" };

    /// <summary>The session manager hands out a context for the profile's URL, as sign-in does.</summary>
    private static SitePickerDialogLogic CreateLogic()
    {
        var sessions = new Mock<ISessionManager>();
        sessions.Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((TenantProfile p, CancellationToken _) => new ClientContext(p.TenantUrl));
        return new SitePickerDialogLogic(new SiteListService(sessions.Object), Profile);
    }

    [Fact]
    public async Task LoadAsync_ThreeSites_FiltersByTextSizeAndKind()
    {
        StandInTenant.Current = new StandInTenant
        {
            Sites =
            {
                new SiteData
                {
                    // HR holds the tenant's only file, 3 × 1024 × 1024 bytes, which is the 3 MB
                    // StorageUsedMb asserted below; the other two sites have no files.
                    Url = "https://contoso.sharepoint.com/sites/hr", Title = "HR", Template = "GROUP#0",
                    Lists = { new ListData { Title = "Documents", Files = { new FileData { Name = "a.bin", Length = 3 * 1024 * 1024 } } } },
                },
                new SiteData { Url = "https://contoso.sharepoint.com/sites/news", Title = "Company News", Template = "SITEPAGEPUBLISHING#0" },
                new SiteData { Url = "https://contoso.sharepoint.com/sites/archive", Title = "HR Archive", Template = "STS#3" },
            },
        };

        // Sorting by URL gives /sites/archive, /sites/hr, /sites/news, which is the title order
        // asserted next.
        var items = await CreateLogic().LoadAsync(new Progress<OperationProgress>(), CancellationToken.None);

        // Sorted by URL; storage in MB from the files of each site.
        Assert.Equal(["HR Archive", "HR", "Company News"], items.Select(i => i.Title));
        Assert.Equal(3, items.Single(i => i.Title == "HR").StorageUsedMb);

        // After the items come the filter text, the minimum size, the maximum size and the site
        // kind; 0 to long.MaxValue with "All" leaves only the text test in effect.
        var byText = SitePickerDialogLogic.ApplyFilter(items, "hr", 0, long.MaxValue, "All");
        Assert.Equal(["HR Archive", "HR"], byText.Select(i => i.Title));
        // A minimum of 1 leaves only HR, the one site with files.
        var bySize = SitePickerDialogLogic.ApplyFilter(items, "", 1, long.MaxValue, "All");
        Assert.Equal("HR", Assert.Single(bySize).Title);
        // News is the only site with the SITEPAGEPUBLISHING#0 template, and it is the one this
        // kind filter keeps.
        var byKind = SitePickerDialogLogic.ApplyFilter(items, "", 0, long.MaxValue, "CommunicationSite");
        Assert.Equal("https://contoso.sharepoint.com/sites/news", Assert.Single(byKind).Url);
    }

    [Fact]
    public async Task LoadAsync_UserNotTenantAdmin_AsksForAdministratorPermissions()
    {
        StandInTenant.Current = new StandInTenant
        {
            CurrentUserIsTenantAdmin = false,
            Sites = { new SiteData { Url = "https://contoso.sharepoint.com/sites/hr", Title = "HR" } },
        };

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CreateLogic().LoadAsync(new Progress<OperationProgress>(), CancellationToken.None));

        // StartsWith lets the message carry further text after this sentence.
        Assert.StartsWith("Site listing requires SharePoint administrator permissions.", ex.Message);
    }
}
