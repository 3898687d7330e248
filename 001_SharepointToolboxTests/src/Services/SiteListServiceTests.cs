/*
 * Checks SiteListService.DeriveAdminUrl, which inserts "-admin" after the tenant name and drops
 * any trailing slash.
 */
namespace SharepointToolbox.Tests.Services;

/// <summary>
/// SiteListServiceTests — tests admin URL derivation of the site list service.
/// </summary>
public class SiteListServiceTests
{
    [Xunit.Fact]
    public void DeriveAdminUrl_WithStandardUrl_ReturnsAdminUrl()
    {
        // "https://contoso.sharepoint.com" → "https://contoso-admin.sharepoint.com"
        var result = SharepointToolbox.Services.SiteListService.DeriveAdminUrl("https://contoso.sharepoint.com");
        Xunit.Assert.Equal("https://contoso-admin.sharepoint.com", result);
    }

    [Xunit.Fact]
    public void DeriveAdminUrl_WithTrailingSlash_ReturnsAdminUrl()
    {
        // The trailing slash must not survive into the admin URL.
        var result = SharepointToolbox.Services.SiteListService.DeriveAdminUrl("https://contoso.sharepoint.com/");
        Xunit.Assert.Equal("https://contoso-admin.sharepoint.com", result);
    }
}
