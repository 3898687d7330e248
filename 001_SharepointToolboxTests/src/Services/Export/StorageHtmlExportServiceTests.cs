/*
 * Checks StorageHtmlExportService.BuildHtml on lists of StorageNode trees, asserting only on
 * substrings of the returned HTML document. A node with Children must lead to toggle script, and
 * every top-level library name must appear. An empty list must still produce a full document, and
 * a branding logo must be inlined as a base64 data URI.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

public class StorageHtmlExportServiceTests
{
    /// <summary>
    /// Builds a ReportBranding whose first logo is PNG and second JPEG. Passing false for either
    /// leaves that slot null, so a test can check one logo on its own.
    /// </summary>
    private static ReportBranding? MakeBranding(bool msp = true, bool client = false) =>
        new(msp ? new LogoData { Base64 = "bXNw", MimeType = "image/png" } : null,
            client ? new LogoData { Base64 = "Y2xpZW50", MimeType = "image/jpeg" } : null);

    [Fact]
    public void BuildHtml_WithNodes_ContainsToggleJs()
    {
        var svc = new StorageHtmlExportService();
        // One library holding one child folder; the child gives the tree a second level, which the
        // toggle( assertion relies on.
        var nodes = new List<StorageNode>
        {
            new()
            {
                Name = "Shared Documents", Library = "Shared Documents", SiteTitle = "Site1",
                TotalSizeBytes = 5000L, FileStreamSizeBytes = 4000L, TotalFileCount = 20L,
                Children = new List<StorageNode>
                {
                    new()
                    {
                        Name = "Archive", Library = "Shared Documents", SiteTitle = "Site1",
                        TotalSizeBytes = 1000L, FileStreamSizeBytes = 800L, TotalFileCount = 5L
                    }
                }
            }
        };
        string html = svc.BuildHtml(nodes);
        Assert.Contains("toggle(", html);
        Assert.Contains("<!DOCTYPE html>", html);
        Assert.Contains("Shared Documents", html);
    }

    [Fact]
    public void BuildHtml_WithEmptyList_ReturnsValidHtml()
    {
        var svc = new StorageHtmlExportService();
        // An empty node list must still yield the doctype and an html element rather than an empty
        // string.
        string html = svc.BuildHtml(new List<StorageNode>());
        Assert.Contains("<!DOCTYPE html>", html);
        Assert.Contains("<html", html);
    }

    [Fact]
    public void BuildHtml_WithMultipleLibraries_EachLibraryAppearsInOutput()
    {
        var svc = new StorageHtmlExportService();
        var nodes = new List<StorageNode>
        {
            new() { Name = "Documents", Library = "Documents", SiteTitle = "Site1", TotalSizeBytes = 1000L },
            new() { Name = "Images", Library = "Images", SiteTitle = "Site1", TotalSizeBytes = 2000L }
        };
        string html = svc.BuildHtml(nodes);
        Assert.Contains("Documents", html);
        Assert.Contains("Images", html);
    }

    [Fact]
    public void BuildHtml_WithBranding_ContainsLogoImg()
    {
        var svc = new StorageHtmlExportService();
        var nodes = new List<StorageNode>
        {
            new() { Name = "Documents", Library = "Documents", SiteTitle = "Site1", TotalSizeBytes = 1000L }
        };
        string html = svc.BuildHtml(nodes, MakeBranding(msp: true, client: false));
        // The expected data URI joins the logo's MimeType and Base64 fields as
        // data:MimeType;base64,payload. Only the first logo slot is set here.
        Assert.Contains("data:image/png;base64,bXNw", html);
    }
}
