/*
 * Unit tests for StorageCsvExportService.BuildCsv, which turns StorageNode records into CSV text.
 * They check the header names, a single header line for an empty list, and that a node's library,
 * site title and file count reach the output.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

public class StorageCsvExportServiceTests
{
    [Fact]
    public void BuildCsv_WithKnownNodes_ProducesHeaderRow()
    {
        var service = new StorageCsvExportService();
        var nodes = new List<StorageNode>
        {
            new StorageNode
            {
                Name = "Shared Documents",
                Library = "Shared Documents",
                SiteTitle = "MySite",
                TotalSizeBytes = 1024,
                FileStreamSizeBytes = 800,
                TotalFileCount = 5,
                LastModified = new DateTime(2024, 1, 15)
            }
        };

        string csv = service.BuildCsv(nodes);

        Assert.Contains("Library", csv);
        Assert.Contains("Site", csv);
        Assert.Contains("Files", csv);
        Assert.Contains("Total Size", csv);
        Assert.Contains("Version Size", csv);
        // These header names are checked as substrings, so the assertions show only that each name
        // is present, not the column order.
        Assert.Contains("Last Modified", csv);
    }

    [Fact]
    public void BuildCsv_WithEmptyList_ReturnsHeaderOnly()
    {
        var service = new StorageCsvExportService();

        string csv = service.BuildCsv(new List<StorageNode>());

        Assert.NotEmpty(csv);
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // As in the search CSV test, empty pieces are dropped so that a trailing newline does not
        // count as a second line.
        Assert.Single(lines);
    }

    [Fact]
    public void BuildCsv_NodeValues_AppearInOutput()
    {
        var service = new StorageCsvExportService();
        var nodes = new List<StorageNode>
        {
            new StorageNode
            {
                // No LastModified is set on this node, so BuildCsv must cope with that property's
                // default value.
                Name = "Reports",
                Library = "Reports",
                SiteTitle = "ProjectSite",
                TotalSizeBytes = 2048,
                FileStreamSizeBytes = 1024,
                TotalFileCount = 10
            }
        };

        string csv = service.BuildCsv(nodes);

        Assert.Contains("Reports", csv);
        Assert.Contains("ProjectSite", csv);
        // The file count 10 is expected as text. Contains matches any substring, so this shows
        // only that those digits appear somewhere in the output.
        Assert.Contains("10", csv);
    }
}
