/*
 * Checks TemplateService's contract and the defaults of its models, then captures and applies
 * templates over the in-memory StandInTenant. SourceSite describes the site both capture tests
 * read. The full flow runs through TemplatesViewModel with a mocked ISessionManager, a
 * TemplateRepository in a temp directory that is removed afterwards, and a RenameDialogFactory
 * that appends " v2" instead of asking. The applied site is then inspected directly in
 * StandInTenant.Current.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.SharePoint.Client;
using Moq;
using SharePointStandIn;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels;
using SharepointToolbox.ViewModels.Tabs;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// TemplateServiceTests — contract and default-value tests for the template service and its models.
/// </summary>
[Collection("StandInTenant")]
public class TemplateServiceTests
{
    /// <summary>
    /// A team site with two libraries (nested folders, plus a Forms folder the capture skips), a
    /// permission group holding Contribute on the web, and a logo.
    /// </summary>
    private static SiteData SourceSite() => new()
    {
        Url = "https://contoso.sharepoint.com/sites/src", Title = "Source", Template = "STS#3",
        SiteLogoUrl = "/sites/src/SiteAssets/logo.png",
        Groups = { new GroupData { Title = "Project Team", Description = "Editors" } },
        RoleAssignments = { new RoleAssignmentData { Principal = "Project Team", Roles = ["Contribute"] } },
        Lists =
        {
            new ListData
            {
                // Forms sits beside Alpha and is expected to be left out, so the applied Projects
                // library ends with Alpha alone.
                Title = "Projects",
                Folders = { new FolderData { Name = "Alpha", Folders = { new FolderData { Name = "Specs" } } }, new FolderData { Name = "Forms" } },
            },
            new ListData { Title = "Archive", Folders = { new FolderData { Name = "2023" } } },
        },
    };

    [Fact]
    public void TemplateService_Implements_ITemplateService()
    {
        // Verify TemplateService satisfies ITemplateService contract
        Assert.True(typeof(ITemplateService).IsAssignableFrom(typeof(TemplateService)));
    }

    [Fact]
    public void SiteTemplate_DefaultValues_AreCorrect()
    {
        var t = new SiteTemplate();
        Assert.NotNull(t.Id);
        Assert.NotEmpty(t.Id);
        Assert.NotNull(t.Libraries);
        Assert.Empty(t.Libraries);
        Assert.NotNull(t.PermissionGroups);
        Assert.Empty(t.PermissionGroups);
        Assert.NotNull(t.Options);
    }

    [Fact]
    public void SiteTemplateOptions_AllDefaultTrue()
    {
        var o = new SiteTemplateOptions();
        Assert.True(o.CaptureLibraries);
        Assert.True(o.CaptureFolders);
        Assert.True(o.CapturePermissionGroups);
        Assert.True(o.CaptureLogo);
        Assert.True(o.CaptureSettings);
    }

    /// <summary>
    /// The capture and apply tests run against the SharePoint stand-in's in-memory tenant.
    /// </summary>
    [Fact]
    public async Task CaptureTemplateAsync_WithFoldersOff_CapturesLibrariesWithoutFolders()
    {
        StandInTenant.Current = new StandInTenant { Sites = { SourceSite() } };

        var template = await new TemplateService().CaptureTemplateAsync(
            new ClientContext("https://contoso.sharepoint.com/sites/src"),
            new SiteTemplateOptions { CaptureFolders = false }, new Progress<OperationProgress>(), CancellationToken.None);

        // Libraries keep the source order. With CaptureFolders off every library's Folders list is
        // empty, even Projects with its nested Alpha/Specs.
        Assert.Equal(["Projects", "Archive"], template.Libraries.Select(l => l.Name));
        Assert.All(template.Libraries, l => Assert.Empty(l.Folders));
    }

    [Fact]
    public async Task ApplyTemplateAsync_CreatesTeamSiteWithStructure()
    {
        // The Templates tab's job through its view model: capture the site with every option,
        // save it, rename it, list it, then apply it to a new team site.
        StandInTenant.Current = new StandInTenant { Sites = { SourceSite() } };
        var dir = Path.Combine(Path.GetTempPath(), $"sptoolbox_templates_{Guid.NewGuid():N}");
        // Each call returns a new ClientContext on the profile's TenantUrl, whatever token is
        // passed.
        var session = new Mock<ISessionManager>();
        session.Setup(s => s.GetOrCreateContextAsync(It.IsAny<TenantProfile>(), It.IsAny<CancellationToken>()))
            .ReturnsAsync((TenantProfile p, CancellationToken _) => new ClientContext(p.TenantUrl));
        var vm = new TemplatesViewModel(new TemplateService(), new TemplateRepository(dir), session.Object,
            NullLogger<FeatureViewModelBase>.Instance)
        {
            SourceSiteUrl = "https://contoso.sharepoint.com/sites/src/",
            TemplateName = "Project site",
            RenameDialogFactory = name => name + " v2",
        };
        // The profile's TenantUrl is the root the apply step builds the new site URL from.
        vm.SetCurrentProfile(new TenantProfile { TenantUrl = "https://contoso.sharepoint.com", ClientId = "cid", Name = "Contoso" });
        try
        {
            await vm.CaptureCommand.ExecuteAsync(null);
            vm.SelectedTemplate = Assert.Single(vm.Templates);
            // The new name comes from RenameDialogFactory: "Project site" becomes "Project site
            // v2".
            await vm.RenameCommand.ExecuteAsync(null);

            // A second repository over the same directory reads what the view model wrote, so the
            // rename must be saved to disk.
            var saved = Assert.Single(await new TemplateRepository(dir).GetAllAsync());
            Assert.Equal("Project site v2", saved.Name);
            // SourceSiteUrl was given with a trailing slash; the saved template must store it
            // without one.
            Assert.Equal("https://contoso.sharepoint.com/sites/src", saved.SourceUrl);

            vm.SelectedTemplate = Assert.Single(vm.Templates);
            vm.NewSiteTitle = "New Project";
            vm.NewSiteAlias = "newproject";
            await vm.ApplyCommand.ExecuteAsync(null);

            Assert.Equal("https://contoso.sharepoint.com/sites/newproject", vm.AppliedSiteUrl);
            var site = StandInTenant.Current.Sites.Single(s => s.Url == vm.AppliedSiteUrl);
            // The new team site has its own Documents library first, then the captured libraries
            // in source order.
            Assert.Equal(["Documents", "Projects", "Archive"], site.Lists.Select(l => l.Title));
            var projects = site.Lists[1];
            Assert.Equal("Alpha", Assert.Single(projects.Folders).Name);
            Assert.Equal("Specs", Assert.Single(projects.Folders[0].Folders).Name);
            Assert.Equal("2023", Assert.Single(site.Lists[2].Folders).Name);
            // Group description, web role and logo URL carry over unchanged; the logo still points
            // at the source site's path.
            Assert.Equal("Editors", site.Groups.Single(g => g.Title == "Project Team").Description);
            Assert.Equal(["Contribute"], site.RoleAssignments.Single(r => r.Principal == "Project Team").Roles);
            Assert.Equal("/sites/src/SiteAssets/logo.png", site.SiteLogoUrl);
        }
        finally
        {
            // The template directory is removed even when an assertion fails.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }
}
