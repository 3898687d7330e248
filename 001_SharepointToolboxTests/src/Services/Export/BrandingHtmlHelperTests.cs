/*
 * Unit tests for the HTML fragment that BrandingHtmlHelper.BuildBrandingHeader builds from a
 * ReportBranding holding two optional logos. The expected results are an empty string when there
 * is nothing to show, and one img per logo that is present, embedded as a data URI from the logo's
 * MIME type and Base64 text. A flex spacer appears only when both logos are shown, and fixed
 * inline size and layout styles are used. Each test builds its own branding, calls the static
 * method once and checks substrings of the result, so the tests share no state.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

[Trait("Category", "Unit")]
public class BrandingHtmlHelperTests
{
    // ---- Helpers ----

    private static LogoData MakeLogo(string mime = "image/png", string base64 = "dGVzdA==") =>
        new LogoData { MimeType = mime, Base64 = base64 };

    // ---- Null and empty cases ----

    [Fact]
    public void BuildBrandingHeader_NullBranding_ReturnsEmptyString()
    {
        // A missing branding object yields no header markup rather than throwing.
        string result = BrandingHtmlHelper.BuildBrandingHeader(null);
        Assert.Equal(string.Empty, result);
    }

    [Fact]
    public void BuildBrandingHeader_BothLogosNull_ReturnsEmptyString()
    {
        // The first argument is the MSP logo and the second is the client logo, as the single-logo
        // tests below show. Both being null must behave like a null branding.
        var branding = new ReportBranding(null, null);
        string result = BrandingHtmlHelper.BuildBrandingHeader(branding);
        Assert.Equal(string.Empty, result);
    }

    // ---- MSP logo only ----

    [Fact]
    public void BuildBrandingHeader_OnlyMspLogo_ReturnsHtmlWithOneImg()
    {
        var mspLogo = MakeLogo("image/png", "bXNwbG9nbw==");
        var branding = new ReportBranding(mspLogo, null);

        string result = BrandingHtmlHelper.BuildBrandingHeader(branding);

        Assert.Contains("data:image/png;base64,bXNwbG9nbw==", result);
        // Splitting on "<img" gives one more piece than there are img tags. Skipping the first
        // piece leaves one element per tag, and Single asserts that there is exactly one.
        Assert.Single(result.Split("<img").Skip(1).ToArray());
    }

    // ---- Client logo only ----

    [Fact]
    public void BuildBrandingHeader_OnlyClientLogo_ReturnsHtmlWithOneImgNoSpacer()
    {
        var clientLogo = MakeLogo("image/jpeg", "Y2xpZW50bG9nbw==");
        var branding = new ReportBranding(null, clientLogo);

        string result = BrandingHtmlHelper.BuildBrandingHeader(branding);

        Assert.Contains("data:image/jpeg;base64,Y2xpZW50bG9nbw==", result);
        // The client-only case reuses the same tag count as the MSP-only case.
        Assert.Single(result.Split("<img").Skip(1).ToArray());
        // No spacer div with flex:1 when only Client logo
        Assert.DoesNotContain("flex:1", result);
    }

    // ---- Both logos ----

    [Fact]
    public void BuildBrandingHeader_BothLogos_ReturnsHtmlWithTwoImgsAndSpacer()
    {
        var mspLogo = MakeLogo("image/png", "bXNw");
        var clientLogo = MakeLogo("image/jpeg", "Y2xpZW50");
        var branding = new ReportBranding(mspLogo, clientLogo);

        string result = BrandingHtmlHelper.BuildBrandingHeader(branding);

        Assert.Contains("data:image/png;base64,bXNw", result);
        Assert.Contains("data:image/jpeg;base64,Y2xpZW50", result);
        // This is the same tag count written directly: two tags split the text into three pieces,
        // so Length - 1 equals 2.
        Assert.Equal(2, result.Split("<img").Length - 1);
        // Spacer div with flex:1 is present between the two logos
        Assert.Contains("flex:1", result);
    }

    // ---- Output contains data URI prefix ----

    [Fact]
    public void BuildBrandingHeader_WithMspLogo_UsesDataUriFormat()
    {
        var mspLogo = MakeLogo("image/png", "dGVzdA==");
        var branding = new ReportBranding(mspLogo, null);

        string result = BrandingHtmlHelper.BuildBrandingHeader(branding);

        // The full quoted src attribute is checked, so the data URI must sit inside double quotes
        // in the form data:<mime>;base64,<payload>.
        Assert.Contains("src=\"data:image/png;base64,dGVzdA==\"", result);
    }

    // ---- Output contains img element with style attributes ----

    [Fact]
    public void BuildBrandingHeader_WithLogo_ImgHasCorrectDimensions()
    {
        var mspLogo = MakeLogo("image/png", "dGVzdA==");
        var branding = new ReportBranding(mspLogo, null);

        string result = BrandingHtmlHelper.BuildBrandingHeader(branding);

        // These size limits are asserted as inline style text, so a change in spacing or units
        // inside the style string breaks the test.
        Assert.Contains("max-height:60px", result);
        Assert.Contains("max-width:200px", result);
    }

    [Fact]
    public void BuildBrandingHeader_WithLogo_OuterDivUsesFlexLayout()
    {
        var mspLogo = MakeLogo("image/png", "dGVzdA==");
        var branding = new ReportBranding(mspLogo, null);

        string result = BrandingHtmlHelper.BuildBrandingHeader(branding);

        Assert.Contains("display:flex", result);
        Assert.Contains("gap:16px", result);
        Assert.Contains("align-items:center", result);
    }
}
