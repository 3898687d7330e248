/*
 * Holds three test classes. The first checks ExecuteQueryRetryHelper.IsThrottleException, which
 * decides from an exception's own message whether a call was throttled. The second checks
 * PermissionLevelMapping, which turns role names, given one at a time or as a semicolon-delimited
 * list, into risk levels and readable labels. The third checks SharePointPaginationHelper's item
 * paging and its paged view XML. The pagination tests set the static StandInTenant.Current, so
 * that class joins the StandInTenant collection.
 */
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharePointStandIn;
using Xunit;

namespace SharepointToolbox.Tests.Helpers;

[Trait("Category", "Unit")]
public class ExecuteQueryRetryHelperTests
{
    /// <summary>
    /// The last message has no status code, so wording alone is enough for a message to count as
    /// throttling.
    /// </summary>
    [Theory]
    [InlineData("The request has been throttled -- 429")]
    [InlineData("Service unavailable 503")]
    [InlineData("SharePoint has throttled your request")]
    public void IsThrottleException_ThrottleMessages_ReturnsTrue(string message)
    {
        var ex = new Exception(message);
        Assert.True(ExecuteQueryRetryHelper.IsThrottleException(ex));
    }

    [Fact]
    public void IsThrottleException_NonThrottleMessage_ReturnsFalse()
    {
        // A message with neither a throttle status code nor throttle wording must not count as
        // throttling.
        var ex = new Exception("File not found");
        Assert.False(ExecuteQueryRetryHelper.IsThrottleException(ex));
    }

    [Fact]
    public void IsThrottleException_NestedThrottleInInnerException_ReturnsFalse()
    {
        // IsThrottleException checks the outer message only, not inner exceptions
        var ex = new Exception("outer", new Exception("429"));
        Assert.False(ExecuteQueryRetryHelper.IsThrottleException(ex));
    }
}

/// <summary>
/// Unlike the other classes here, this class has no Category trait, so a test filter on
/// Category=Unit leaves it out.
/// </summary>
public class PermissionLevelMappingTests
{
    /// <summary>
    /// Each InlineData pairs a built-in role name with its expected level, and the levels run from
    /// High down to ReadOnly.
    /// </summary>
    [Theory]
    [InlineData("Full Control", RiskLevel.High)]
    [InlineData("Site Collection Administrator", RiskLevel.High)]
    [InlineData("Contribute", RiskLevel.Medium)]
    [InlineData("Edit", RiskLevel.Medium)]
    [InlineData("Design", RiskLevel.Medium)]
    [InlineData("Approve", RiskLevel.Medium)]
    [InlineData("Manage Hierarchy", RiskLevel.Medium)]
    [InlineData("Read", RiskLevel.Low)]
    [InlineData("Restricted Read", RiskLevel.Low)]
    [InlineData("View Only", RiskLevel.ReadOnly)]
    [InlineData("Restricted View", RiskLevel.ReadOnly)]
    public void GetMapping_KnownRoles_ReturnsCorrectRiskLevel(string roleName, RiskLevel expected)
    {
        var result = PermissionLevelMapping.GetMapping(roleName);
        Assert.Equal(expected, result.RiskLevel);
        // Every known role must also carry a non-empty label, which is what GetSimplifiedLabels
        // later combines.
        Assert.NotEmpty(result.Label);
    }

    /// <summary>
    /// An unknown or custom role counts as Medium, not as the lowest risk, and its raw name is kept
    /// as the label.
    /// </summary>
    [Fact]
    public void GetMapping_UnknownRole_ReturnsMediumRiskWithRawName()
    {
        var result = PermissionLevelMapping.GetMapping("Custom Permission Level");
        Assert.Equal(RiskLevel.Medium, result.RiskLevel);
        Assert.Equal("Custom Permission Level", result.Label);
    }

    [Fact]
    public void GetMapping_CaseInsensitive()
    {
        // Both casings map to High, so a role typed in a different case is not treated as an
        // unknown Medium role.
        var lower = PermissionLevelMapping.GetMapping("full control");
        var upper = PermissionLevelMapping.GetMapping("FULL CONTROL");
        Assert.Equal(RiskLevel.High, lower.RiskLevel);
        Assert.Equal(RiskLevel.High, upper.RiskLevel);
    }

    [Fact]
    public void GetMappings_SemicolonDelimited_SplitsAndMaps()
    {
        // The input has a space after the semicolon, so each part must be trimmed; otherwise "
        // Read" would not match and would come back as an unknown Medium role. The results keep
        // the input order: index 0 is Full Control and index 1 is Read.
        var results = PermissionLevelMapping.GetMappings("Full Control; Read");
        Assert.Equal(2, results.Count);
        Assert.Equal(RiskLevel.High, results[0].RiskLevel);
        Assert.Equal(RiskLevel.Low, results[1].RiskLevel);
    }

    [Fact]
    public void GetMappings_EmptyString_ReturnsEmpty()
    {
        // An empty string gives no mappings, not a single unknown Medium entry for an empty name.
        var results = PermissionLevelMapping.GetMappings("");
        Assert.Empty(results);
    }

    [Fact]
    public void GetHighestRisk_MultipleLevels_ReturnsHighest()
    {
        // With Full Control and Read, the higher of the two, High, is returned.
        var risk = PermissionLevelMapping.GetHighestRisk("Full Control; Read");
        Assert.Equal(RiskLevel.High, risk);
    }

    [Fact]
    public void GetHighestRisk_SingleReadOnly_ReturnsReadOnly()
    {
        // View Only maps to ReadOnly, the lowest level.
        var risk = PermissionLevelMapping.GetHighestRisk("View Only");
        Assert.Equal(RiskLevel.ReadOnly, risk);
    }

    [Fact]
    public void GetSimplifiedLabels_JoinsLabels()
    {
        // Only the presence of each label is checked, not their order or the separator between
        // them.
        var labels = PermissionLevelMapping.GetSimplifiedLabels("Contribute; Read");
        Assert.Contains("Can edit files and list items", labels);
        Assert.Contains("Can view files and pages", labels);
    }
}

[Trait("Category", "Unit")]
[Collection("StandInTenant")]
public class SharePointPaginationHelperTests
{
    [Fact]
    public async Task GetAllItemsAsync_MoreItemsThanOnePage_ReadsEveryPage()
    {
        // 5,001 files, one more than a page of 5,000, in a tenant of the SharePoint stand-in.
        var library = new ListData { Title = "Documents", Name = "Shared Documents" };
        // With 5,001 files, the first page holds f0 to f4999 and f5000 is alone on the second
        // page, so a reader that stopped after one page would return 5,000 items.
        for (var i = 0; i < 5001; i++) library.Files.Add(new FileData { Name = $"f{i}.txt" });
        StandInTenant.Current = new StandInTenant
        {
            Sites = { new SiteData { Url = "https://contoso.sharepoint.com/sites/hr", Title = "HR", Lists = { library } } }
        };
        // The context is opened on the site URL set in the tenant above, and the using declaration
        // disposes it when the test ends.
        using var ctx = new ClientContext("https://contoso.sharepoint.com/sites/hr");

        var refs = new List<string>();
        // FileRef is the server-relative path, built from the site path and the list's Name,
        // "Shared Documents", not its Title, "Documents".
        await foreach (var item in SharePointPaginationHelper.GetAllItemsAsync(ctx, ctx.Web.Lists.GetByTitle("Documents")))
            refs.Add(item["FileRef"]!.ToString()!);

        Assert.Equal(5001, refs.Count);
        Assert.Equal("/sites/hr/Shared Documents/f0.txt", refs[0]);
        // refs[^1] is the last element, so finding f5000 there also shows that the second page is
        // returned after the first, in file order.
        Assert.Equal("/sites/hr/Shared Documents/f5000.txt", refs[^1]);
    }

    [Fact]
    public void BuildPagedViewXml_NullInput_ReturnsViewWithRowLimit()
    {
        // With no view XML, the helper builds a bare View that holds only the paged RowLimit, here
        // 2000.
        var result = SharePointPaginationHelper.BuildPagedViewXml(null, 2000);
        Assert.Equal("<View><RowLimit Paged='TRUE'>2000</RowLimit></View>", result);
    }

    [Fact]
    public void BuildPagedViewXml_EmptyString_ReturnsViewWithRowLimit()
    {
        var result = SharePointPaginationHelper.BuildPagedViewXml("", 2000);
        Assert.Equal("<View><RowLimit Paged='TRUE'>2000</RowLimit></View>", result);
    }

    [Fact]
    public void BuildPagedViewXml_WhitespaceOnly_ReturnsViewWithRowLimit()
    {
        // Whitespace-only XML is treated like null and the empty string.
        var result = SharePointPaginationHelper.BuildPagedViewXml("   ", 2000);
        Assert.Equal("<View><RowLimit Paged='TRUE'>2000</RowLimit></View>", result);
    }

    [Fact]
    public void BuildPagedViewXml_ExistingRowLimit_Replaces()
    {
        var xml = "<View><RowLimit>100</RowLimit></View>";
        var result = SharePointPaginationHelper.BuildPagedViewXml(xml, 2000);
        // The existing RowLimit of 100, which has no Paged attribute, is replaced rather than
        // duplicated; the exact match shows that only the paged limit of 2000 remains.
        Assert.Equal("<View><RowLimit Paged='TRUE'>2000</RowLimit></View>", result);
    }

    [Fact]
    public void BuildPagedViewXml_NoRowLimit_AppendsBeforeClosingView()
    {
        var xml = "<View><Query><OrderBy><FieldRef Name='Title'/></OrderBy></Query></View>";
        var result = SharePointPaginationHelper.BuildPagedViewXml(xml, 2000);
        Assert.Contains("<RowLimit Paged='TRUE'>2000</RowLimit>", result);
        Assert.EndsWith("</View>", result);
        var rowLimitIndex = result.IndexOf("<RowLimit Paged='TRUE'>2000</RowLimit>", StringComparison.Ordinal);
        var viewCloseIndex = result.LastIndexOf("</View>", StringComparison.Ordinal);
        // The row limit must sit inside the View element, so the check confirms that it comes
        // before the last closing View tag.
        Assert.True(rowLimitIndex < viewCloseIndex, "RowLimit should appear before </View>");
    }
}
