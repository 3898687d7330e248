/*
 * Unit tests for CsvExportService. BuildCsv turns PermissionEntry records into CSV text with a
 * fixed header, and WriteAsync writes one or more files under a given path and split mode. The
 * in-memory tests check the header, the header-only result for an empty list, and the merging of
 * entries that share user, permission level and granting path into one row with joined locations.
 * The file test writes into a fresh temporary directory and deletes it afterwards, whatever the
 * outcome.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

public class CsvExportServiceTests
{
    // ---- Helper ----

    private static PermissionEntry MakeEntry(
        string objectType,
        string title,
        string url,
        bool hasUnique,
        string users,
        string userLogins,
        string permissionLevels,
        string grantedThrough,
        string principalType) =>
        new(objectType, title, url, hasUnique, users, userLogins, permissionLevels, grantedThrough, principalType);

    // ---- CSV output tests ----

    [Fact]
    public void BuildCsv_WithKnownEntries_ProducesHeaderRow()
    {
        // Arrange
        var entry = MakeEntry(
            "Web", "Site A",
            "https://contoso.sharepoint.com/sites/A",
            true,
            "alice@contoso.com",
            "i:0#.f|membership|alice@contoso.com",
            "Contribute",
            "Direct Permissions",
            "User");

        var service = new CsvExportService();

        // Act
        string csv = service.BuildCsv(new[] { entry });

        // Assert — header must be the known column set
        Assert.Contains("Object", csv);
        Assert.Contains("Title", csv);
        Assert.Contains("URL", csv);
        Assert.Contains("HasUniquePermissions", csv);
        Assert.Contains("Users", csv);
        Assert.Contains("UserLogins", csv);
        Assert.Contains("Type", csv);
        Assert.Contains("Permissions", csv);
        // Contains matches substrings, so this list shows only that each name appears somewhere in
        // the text, not the column order or exact spelling of the header row.
        Assert.Contains("GrantedThrough", csv);
    }

    [Fact]
    public void BuildCsv_WithEmptyList_ReturnsHeaderOnly()
    {
        var service = new CsvExportService();

        string csv = service.BuildCsv(Array.Empty<PermissionEntry>());

        // Non-empty (header) but no data rows
        Assert.NotEmpty(csv);
        // The header row is emitted even when no entries are given, so the result still names its
        // columns.
        Assert.Contains("Object", csv);
    }

    [Fact]
    public void BuildCsv_WithDuplicateUserPermissionGrantedThrough_MergesLocations()
    {
        // Two entries: same user, same permission, same grantedThrough, different sites
        var entry1 = MakeEntry(
            "Web", "Site A",
            "https://contoso.sharepoint.com/sites/A",
            true,
            "alice@contoso.com",
            "i:0#.f|membership|alice@contoso.com",
            "Contribute",
            "Direct Permissions",
            "User");

        // Only Title and Url differ from entry1, which is what makes the two entries fall into one
        // merge group.
        var entry2 = MakeEntry(
            "Web", "Site B",
            "https://contoso.sharepoint.com/sites/B",
            true,
            "alice@contoso.com",
            "i:0#.f|membership|alice@contoso.com",
            "Contribute",
            "Direct Permissions",
            "User");

        var service = new CsvExportService();

        string csv = service.BuildCsv(new[] { entry1, entry2 });

        // Both sites share one cell of one row (merged into one "user permission grantedThrough" group)
        Assert.Contains("\"https://contoso.sharepoint.com/sites/A | https://contoso.sharepoint.com/sites/B\"", csv);
    }

    [Fact]
    public async Task WriteAsync_BySite_SitesSharingALabel_KeepsEachFile()
    {
        // /sites/hr and /teams/hr both label as "hr", so their partitions share one slug.
        var hr = MakeEntry("Web", "HR", "https://contoso.sharepoint.com/sites/hr", true,
            "Alice", "alice@contoso.com", "Read", "Direct Permissions", "User");
        // The with-expression copies hr and changes only Title and Url, so the two entries differ
        // only in their site path.
        var teamHr = hr with { Title = "HR Team", Url = "https://contoso.sharepoint.com/teams/hr" };
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            await new CsvExportService().WriteAsync(new[] { hr, teamHr }, Path.Combine(dir, "report.csv"),
                ReportSplitMode.BySite, CancellationToken.None);

            // Every written file is read, whatever its name, so the test does not depend on how
            // colliding file names are resolved; only that both site URLs survive somewhere.
            var all = string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText));
            Assert.Contains("sites/hr", all);
            Assert.Contains("teams/hr", all);
        }
        finally
        {
            // The recursive delete removes the temporary directory and every file WriteAsync
            // created, even when an assertion failed.
            Directory.Delete(dir, true);
        }
    }
}
