/*
 * Tests UserAccessHtmlExportService.BuildHtml, which renders UserAccessEntry records as one HTML
 * document. The assertions fix its visible contract: a leading doctype, and stat-card blocks with
 * Total Accesses. They also require two views, view-user and view-site, switched by a toggleView
 * script, plus a filterTable script and one CSS class per AccessType. Field text must be
 * HTML-encoded, and a branding logo must be embedded as a data URI. MakeEntry and MakeBranding
 * supply defaults so each test changes only what it checks.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

public class UserAccessHtmlExportServiceTests
{
    private static readonly UserAccessEntry DefaultEntry = MakeEntry();

    private static UserAccessEntry MakeEntry(
        string userDisplay = "Alice Smith",
        string userLogin = "alice@contoso.com",
        string siteUrl = "https://contoso.sharepoint.com",
        string siteTitle = "Contoso",
        string objectType = "List",
        string objectTitle = "Docs",
        string objectUrl = "https://contoso.sharepoint.com/Docs",
        string permLevel = "Read",
        AccessType accessType = AccessType.Direct,
        string grantedThrough = "Direct Permissions",
        bool isHighPrivilege = false,
        bool isExternal = false) =>
        new(userDisplay, userLogin, siteUrl, siteTitle, objectType, objectTitle, objectUrl, permLevel,
            accessType, grantedThrough, isHighPrivilege, isExternal);

    private static ReportBranding? MakeBranding(bool msp = true, bool client = false) =>
        new(msp ? new LogoData { Base64 = "bXNw", MimeType = "image/png" } : null,
            client ? new LogoData { Base64 = "Y2xpZW50", MimeType = "image/jpeg" } : null);

    [Fact]
    public void BuildHtml_contains_doctype()
    {
        var svc = new UserAccessHtmlExportService();
        string result = svc.BuildHtml(new[] { DefaultEntry });
        // TrimStart allows leading whitespace but nothing else before the doctype.
        Assert.StartsWith("<!DOCTYPE html>", result.TrimStart());
    }

    [Fact]
    public void BuildHtml_has_stats_cards()
    {
        var svc = new UserAccessHtmlExportService();
        string result = svc.BuildHtml(new[] { DefaultEntry });
        Assert.Contains("Total Accesses", result);
        Assert.Contains("stat-card", result);
    }

    [Fact]
    public void BuildHtml_has_both_views()
    {
        var svc = new UserAccessHtmlExportService();
        string result = svc.BuildHtml(new[] { DefaultEntry });
        Assert.Contains("view-user", result);
        Assert.Contains("view-site", result);
    }

    [Fact]
    public void BuildHtml_has_access_type_badges()
    {
        // Each AccessType gets its own entry and login, so all three badge classes must be
        // rendered in the same document.
        var entries = new List<UserAccessEntry>
        {
            MakeEntry(accessType: AccessType.Direct),
            MakeEntry(accessType: AccessType.Group, userLogin: "bob@contoso.com"),
            MakeEntry(accessType: AccessType.Inherited, userLogin: "carol@contoso.com")
        };
        var svc = new UserAccessHtmlExportService();
        string result = svc.BuildHtml(entries);
        Assert.Contains("access-direct", result);
        Assert.Contains("access-group", result);
        Assert.Contains("access-inherited", result);
    }

    [Fact]
    public void BuildHtml_has_filter_script()
    {
        var svc = new UserAccessHtmlExportService();
        string result = svc.BuildHtml(new[] { DefaultEntry });
        Assert.Contains("filterTable", result);
    }

    [Fact]
    public void BuildHtml_has_toggle_script()
    {
        var svc = new UserAccessHtmlExportService();
        string result = svc.BuildHtml(new[] { DefaultEntry });
        Assert.Contains("toggleView", result);
    }

    [Fact]
    public void BuildHtml_encodes_html_entities()
    {
        // A title holding a script tag must be emitted as text, with its angle brackets encoded as
        // &lt; and &gt;, so the raw tag never appears.
        var entry = MakeEntry(objectTitle: "<script>alert('xss')</script>");
        var svc = new UserAccessHtmlExportService();
        string result = svc.BuildHtml(new[] { entry });
        Assert.DoesNotContain("<script>alert", result);
        Assert.Contains("&lt;script&gt;", result);
    }

    [Fact]
    public void BuildHtml_WithBranding_ContainsLogoImg()
    {
        var svc = new UserAccessHtmlExportService();
        // Only the first logo slot is set, so the PNG data URI built from its MimeType and Base64
        // must appear in the output.
        string result = svc.BuildHtml(new[] { DefaultEntry }, branding: MakeBranding(msp: true, client: false));
        Assert.Contains("data:image/png;base64,bXNw", result);
    }
}
