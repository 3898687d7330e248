/*
 * Unit tests for DuplicatesHtmlExportService.BuildHtml, which renders groups of duplicate files as
 * an HTML document with an optional branding header. Helpers build groups of matching items spread
 * across numbered sites, and a branding with either logo. The tests then check for the doctype,
 * each group name and the logo data URI.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

public class DuplicatesHtmlExportServiceTests
{
    /// <summary>
    /// The MSP slot carries a PNG logo and the client slot a JPEG logo, so each logo's data URI is
    /// distinct in the output.
    /// </summary>
    private static ReportBranding MakeBranding(bool msp = true, bool client = false) =>
        new(
            msp ? new LogoData { Base64 = "bXNw", MimeType = "image/png" } : null,
            client ? new LogoData { Base64 = "Y2xpZW50", MimeType = "image/jpeg" } : null
        );

    /// <summary>
    /// Each group gets a key made of the name plus the 1024-byte size. It holds count items that
    /// share name, library and size but sit at distinct site paths; for example, a count of 3 gives
    /// Site1 to Site3.
    /// </summary>
    private static DuplicateGroup MakeGroup(string name, int count) =>
        new DuplicateGroup
        {
            GroupKey = $"{name}|1024",
            Name = name,
            Items = Enumerable.Range(1, count).Select(i => new DuplicateItem
            {
                Name = name,
                Path = $"https://contoso.sharepoint.com/sites/Site{i}/{name}",
                Library = "Shared Documents",
                SizeBytes = 1024
            }).ToList()
        };

    [Fact]
    public void BuildHtml_WithGroups_ContainsGroupCards()
    {
        var service = new DuplicatesHtmlExportService();
        var groups = new List<DuplicateGroup> { MakeGroup("report.docx", 3) };

        string html = service.BuildHtml(groups);

        Assert.Contains("<!DOCTYPE html>", html);
        Assert.Contains("report.docx", html);
    }

    [Fact]
    public void BuildHtml_WithMultipleGroups_AllGroupNamesPresent()
    {
        var service = new DuplicatesHtmlExportService();
        var groups = new List<DuplicateGroup>
        {
            MakeGroup("budget.xlsx", 2),
            MakeGroup("photo.jpg", 4)
        };

        string html = service.BuildHtml(groups);

        Assert.Contains("budget.xlsx", html);
        Assert.Contains("photo.jpg", html);
    }

    [Fact]
    public void BuildHtml_WithEmptyList_ReturnsValidHtml()
    {
        var service = new DuplicatesHtmlExportService();

        // An empty group list must still yield a complete document rather than an empty string.
        string html = service.BuildHtml(new List<DuplicateGroup>());

        Assert.Contains("<!DOCTYPE html>", html);
    }

    [Fact]
    public void BuildHtml_WithBranding_ContainsLogoImg()
    {
        var service = new DuplicatesHtmlExportService();
        var groups = new List<DuplicateGroup> { MakeGroup("report.docx", 2) };

        string html = service.BuildHtml(groups, MakeBranding(true, false));

        // Only the MSP logo is supplied, so only its PNG data URI is expected.
        Assert.Contains("data:image/png;base64,bXNw", html);
    }
}
