/*
 * Tests UserAccessCsvExportService, which turns UserAccessEntry records into CSV text. BuildCsv
 * takes a user's display name, login and entries and emits a summary block (report title, a user
 * cell, total accesses, sites), then a data table whose header has ten quoted columns without the
 * user's name or login. Fields are wrapped in double quotes with embedded quotes doubled.
 * WriteSingleFileAsync puts entries for several users into one file with a Users Audited line, and
 * CountCsvFields gives a quote-aware column count for the header row.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

public class UserAccessCsvExportServiceTests
{
    /// <summary>
    /// Built once from MakeEntry's defaults and reused by the tests that need only one ordinary
    /// entry.
    /// </summary>
    private static readonly UserAccessEntry DefaultEntry = MakeEntry();

    /// <summary>
    /// Every parameter has a default, so a test names just the field under test. The values go to
    /// the UserAccessEntry constructor positionally, in this order.
    /// </summary>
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

    [Fact]
    public void BuildCsv_includes_summary_section()
    {
        var svc = new UserAccessCsvExportService();
        var entries = new[] { DefaultEntry };
        var result = svc.BuildCsv("Alice Smith", "alice@contoso.com", entries);

        Assert.Contains("User Access Audit Report", result);
        Assert.Contains("Alice Smith", result);
        Assert.Contains("alice@contoso.com", result);
        Assert.Contains("Total Accesses", result);
        Assert.Contains("Sites", result);
    }

    [Fact]
    public void BuildCsv_user_summary_is_one_well_formed_cell()
    {
        var result = new UserAccessCsvExportService().BuildCsv("Alice Smith", "alice@contoso.com", new[] { DefaultEntry });

        // Name and login must be merged as "Name (login)" into a single quoted cell after a quoted
        // User label, giving a two-field summary row.
        Assert.Contains("\"User\",\"Alice Smith (alice@contoso.com)\"", result);
    }

    [Fact]
    public void BuildCsv_includes_data_header()
    {
        var svc = new UserAccessCsvExportService();
        var entries = new[] { DefaultEntry };
        var result = svc.BuildCsv("Alice Smith", "alice@contoso.com", entries);

        Assert.Contains("Site", result);
        Assert.Contains("Object Type", result);
        Assert.Contains("Object", result);
        Assert.Contains("Permission Level", result);
        Assert.Contains("Access Type", result);
        Assert.Contains("Granted Through", result);
    }

    [Fact]
    public void BuildCsv_escapes_quotes()
    {
        // Each embedded quote in the title must come out doubled, which is standard CSV escaping,
        // so the title stays a single cell.
        var e = MakeEntry(objectTitle: "Document \"Template\" Library");
        var svc = new UserAccessCsvExportService();
        var result = svc.BuildCsv("Alice", "alice@contoso.com", new[] { e });

        Assert.Contains("\"\"Template\"\"", result);
    }

    [Fact]
    public void BuildCsv_correct_column_count()
    {
        var svc = new UserAccessCsvExportService();
        var entries = new[] { DefaultEntry };
        var csv = svc.BuildCsv("Alice", "alice@contoso.com", entries);

        // Find the data header row (not the summary key-value row)
        var lines = csv.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
        // The data header is found by its first two quoted columns, which keeps it apart from
        // summary rows that also contain the word Site.
        var headerLine = lines.FirstOrDefault(l => l.Contains("\"Site\",\"Object Type\""));
        Assert.NotNull(headerLine);

        // Count the fields by splitting on commas that are not inside quotes
        // For robustness use a simple CSV field counter
        int fieldCount = CountCsvFields(headerLine);
        // Exactly ten columns; the user name and login are absent here because they sit in the
        // summary block.
        Assert.Equal(10, fieldCount); // Site, Object Type, Object, Object URL, Permission Level, Access Type, Granted Through, TargetLabel, TargetUrl, SharingLinkType
    }

    [Fact]
    public async Task WriteSingleFileAsync_includes_all_users()
    {
        var alice = MakeEntry(userDisplay: "Alice", userLogin: "alice@contoso.com");
        var bob = MakeEntry(userDisplay: "Bob", userLogin: "bob@contoso.com");
        var svc = new UserAccessCsvExportService();
        // GetTempFileName creates an empty file on disk; the finally block deletes it even when an
        // assertion fails.
        var tmpFile = Path.GetTempFileName();
        try
        {
            await svc.WriteSingleFileAsync(new[] { alice, bob }, tmpFile, CancellationToken.None);
            var content = await File.ReadAllTextAsync(tmpFile);
            Assert.Contains("alice@contoso.com", content);
            Assert.Contains("bob@contoso.com", content);
            // Both users' logins must land in the one output file, together with a Users Audited
            // summary label.
            Assert.Contains("Users Audited", content);
        }
        finally
        {
            File.Delete(tmpFile);
        }
    }

    /// <summary>Counts CSV fields in a header line respecting quoted values.</summary>
    private static int CountCsvFields(string line)
    {
        // Starts at one because n separators outside quotes split a line into n + 1 fields; an
        // empty line still counts as one field.
        int fields = 1;
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes, two quotes in a row are an escaped quote, and skipping the second
                // keeps inQuotes unchanged. For "a""b","c" the doubled quote is skipped, the
                // closing quote ends the field, and the next comma is counted, giving 2.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    i++; // escaped quote
                else
                    inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                // Only commas outside a quoted value separate columns; commas inside quotes belong
                // to the value.
                fields++;
            }
        }
        return fields;
    }
}
