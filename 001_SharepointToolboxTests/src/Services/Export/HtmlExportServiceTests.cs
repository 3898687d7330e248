/*
 * Unit tests for HtmlExportService.BuildHtml, which renders PermissionEntry records as an HTML
 * page with an optional branding header. Entries come from one helper that fixes every field
 * except the display names, logins and URL. Each test therefore varies only what it checks: plain
 * names, the pairing of semicolon-separated names with logins, external-user marking, an empty
 * list, and each branding shape.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

public class HtmlExportServiceTests
{
    /// <summary>
    /// users and userLogins are parallel semicolon-separated lists, where the nth name belongs to
    /// the nth login.
    /// </summary>
    private static PermissionEntry MakeEntry(string users, string userLogins, string url = "https://contoso.sharepoint.com/sites/A") =>
        new PermissionEntry("Web", "Site A", url, true, users, userLogins, "Read", "Direct Permissions", "User");

    private static ReportBranding MakeBranding(bool msp = true, bool client = false) =>
        new(
            msp ? new LogoData { Base64 = "bXNw", MimeType = "image/png" } : null,
            client ? new LogoData { Base64 = "Y2xpZW50", MimeType = "image/jpeg" } : null
        );

    [Fact]
    public void BuildHtml_WithKnownEntries_ContainsUserNames()
    {
        // Arrange
        var entry = MakeEntry("Bob Smith", "bob@contoso.com", "https://contoso.sharepoint.com/sites/A");
        var service = new HtmlExportService();

        // Act
        string html = service.BuildHtml(new[] { entry });

        // Assert
        Assert.Contains("Bob Smith", html);
    }

    [Fact]
    public void BuildHtml_WithBlankNameBeforeLastPrincipal_KeepsNamesOnTheirLogins()
    {
        // Alice's display name is empty, so Bob's name must stay on Bob's login, not shift onto Alice's.
        var entry = MakeEntry(";Bob Smith", "alice@contoso.com;bob@contoso.com");
        string html = new HtmlExportService().BuildHtml(new[] { entry });

        // Splitting ";Bob Smith" on the semicolon gives an empty first name and the display name
        // second. Pairing by position therefore keeps that name on the second login; dropping
        // empty names before pairing would move it onto the first.
        Assert.Contains("data-email=\"bob@contoso.com\">Bob Smith</span>", html);
    }

    [Fact]
    public void BuildHtml_WithEmptyList_ReturnsValidHtml()
    {
        var service = new HtmlExportService();
        string html = service.BuildHtml(Array.Empty<PermissionEntry>());

        // Must be non-empty and be recognizably HTML
        Assert.NotEmpty(html);
        // The case-insensitive match accepts <html or <HTML, with or without attributes after the
        // tag name.
        Assert.Contains("<html", html, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void BuildHtml_WithExternalUser_ContainsExtHashMarker()
    {
        // External user login format uses _ext_ hash convention
        var entry = MakeEntry(
            "Ext User",
            "ext_user_domain.com#EXT#@contoso.onmicrosoft.com",
            "https://contoso.sharepoint.com/sites/A");

        var service = new HtmlExportService();
        string html = service.BuildHtml(new[] { entry });

        // The row should be identifiable as an external user via CSS class or marker text
        Assert.Contains("EXT", html, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void BuildHtml_WithMspBranding_ContainsMspLogoImg()
    {
        var entry = MakeEntry("Test", "test@contoso.com", "https://contoso.sharepoint.com/sites/A");
        var service = new HtmlExportService();

        string html = service.BuildHtml(new[] { entry }, MakeBranding(msp: true, client: false));

        Assert.Contains("data:image/png;base64,bXNw", html);
    }

    [Fact]
    public void BuildHtml_WithNullBranding_ContainsNoLogoImg()
    {
        var entry = MakeEntry("Test", "test@contoso.com", "https://contoso.sharepoint.com/sites/A");
        var service = new HtmlExportService();

        string html = service.BuildHtml(new[] { entry }, null);

        // With null branding, no logo data URI with the PNG prefix used by the MSP logo may appear
        // anywhere in the page.
        Assert.DoesNotContain("data:image/png;base64,", html);
    }

    [Fact]
    public void BuildHtml_WithBothLogos_ContainsTwoImgs()
    {
        var entry = MakeEntry("Test", "test@contoso.com", "https://contoso.sharepoint.com/sites/A");
        var service = new HtmlExportService();

        // Both logos are passed, so both data URIs must appear: PNG for the MSP logo and JPEG for
        // the client logo.
        string html = service.BuildHtml(new[] { entry }, MakeBranding(msp: true, client: true));

        Assert.Contains("data:image/png;base64,bXNw", html);
        Assert.Contains("data:image/jpeg;base64,Y2xpZW50", html);
    }
}
