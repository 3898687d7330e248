using System;
using System.Threading.Tasks;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// TemplateServiceTests — contract and default-value tests for the template service and its models.
/// </summary>
public class TemplateServiceTests
{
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
        // A new template generates a non-empty Id by itself, and its collections start empty
        // rather than null, so callers can enumerate them without null checks.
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
        // By default every capture option is on, so a template captures everything unless the
        // caller switches parts off.
        var o = new SiteTemplateOptions();
        Assert.True(o.CaptureLibraries);
        Assert.True(o.CaptureFolders);
        Assert.True(o.CapturePermissionGroups);
        Assert.True(o.CaptureLogo);
        Assert.True(o.CaptureSettings);
    }

    /// <summary>
    /// The capture and apply tests need a live tenant or admin context, so they are skipped and do
    /// nothing when run.
    /// </summary>
    [Fact(Skip = "Requires live SharePoint tenant")]
    public async Task CaptureTemplateAsync_CapturesLibrariesAndFolders()
    {
        // Would verify capture produces correct libraries and folder tree
        await Task.CompletedTask;
    }

    [Fact(Skip = "Requires live SharePoint admin context")]
    public async Task ApplyTemplateAsync_CreatesTeamSiteWithStructure()
    {
        // Would verify apply creates a team site with the captured structure
        await Task.CompletedTask;
    }
}
