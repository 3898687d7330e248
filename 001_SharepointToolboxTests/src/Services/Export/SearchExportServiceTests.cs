/*
 * Unit tests for the two search-result exporters, SearchCsvExportService.BuildCsv and
 * SearchHtmlExportService.BuildHtml, both fed from one sample result with fixed dates, people,
 * size and extension. The CSV tests check header names, a single header line for an empty list,
 * and that field values are copied through. The HTML tests check the doctype, the sort and filter
 * code, date cells that carry the full tick count as their sort key, and the logo when a branding
 * is supplied.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services.Export;
using Xunit;

namespace SharepointToolbox.Tests.Services.Export;

/// <summary>
/// Unit tests for SearchCsvExportService and SearchHtmlExportService.
/// Tests validate structure and content correctness.
/// No live tenant connections required.
/// </summary>
public class SearchExportServiceTests
{
    /// <summary>
    /// The dates have no time part, so both their tick values and their yyyy-MM-dd text are fixed
    /// and predictable for the date-cell test.
    /// </summary>
    private static SearchResult MakeSample() => new SearchResult
    {
        Title = "Q1 Budget.xlsx",
        Path = "https://contoso.sharepoint.com/sites/Finance/Shared Documents/Q1 Budget.xlsx",
        FileExtension = "xlsx",
        Created = new DateTime(2024, 1, 10),
        LastModified = new DateTime(2024, 3, 20),
        Author = "Alice Smith",
        ModifiedBy = "Bob Jones",
        SizeBytes = 48000L
    };

    // -------------------------------------------------------------------------
    // SearchCsvExportService
    // -------------------------------------------------------------------------

    [Fact]
    public void BuildCsv_WithKnownResults_ContainsExpectedHeader()
    {
        var svc = new SearchCsvExportService();
        string csv = svc.BuildCsv(new List<SearchResult> { MakeSample() });

        Assert.Contains("File Name", csv);
        Assert.Contains("Extension", csv);
        Assert.Contains("Created", csv);
        // "Created By" is checked separately from "Created", since a match on "Created" alone
        // would be satisfied by either header.
        Assert.Contains("Created By", csv);
        Assert.Contains("Modified By", csv);
        Assert.Contains("Size", csv);
    }

    [Fact]
    public void BuildCsv_WithEmptyList_ReturnsHeaderOnly()
    {
        var svc = new SearchCsvExportService();
        string csv = svc.BuildCsv(new List<SearchResult>());

        // Non-empty (header row) and contains exactly one line
        Assert.NotEmpty(csv);
        // Splitting on newline and dropping empty pieces ignores a trailing line break, so a
        // header ending in "\n" still counts as one line.
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Single(lines);
    }

    [Fact]
    public void BuildCsv_ResultValues_AppearInOutput()
    {
        var svc = new SearchCsvExportService();
        string csv = svc.BuildCsv(new List<SearchResult> { MakeSample() });

        Assert.Contains("Alice Smith", csv);
        // The extension field is checked as raw text, alongside the author name.
        Assert.Contains("xlsx", csv);
    }

    // -------------------------------------------------------------------------
    // SearchHtmlExportService
    // -------------------------------------------------------------------------

    [Fact]
    public void BuildHtml_WithResults_ContainsSortableColumnScript()
    {
        var svc = new SearchHtmlExportService();
        // The branding argument is passed explicitly as null, so no logo header is expected in
        // these tests.
        string html = svc.BuildHtml(new List<SearchResult> { MakeSample() }, null);

        Assert.Contains("<!DOCTYPE html>", html);
        Assert.Contains("sort", html); // JS sort function present
        Assert.Contains("Q1 Budget.xlsx", html);
    }

    [Fact]
    public void BuildHtml_DateCells_CarryFullDateSortKey()
    {
        // The sort script reads data-sort before the cell text; "2024-01-10" alone parses to just 2024.
        string html = new SearchHtmlExportService().BuildHtml(new List<SearchResult> { MakeSample() }, null);

        // The expected attribute is built from the same DateTime the sample uses, so the tick
        // count is never hard-coded. The displayed date must follow the attribute's closing quote
        // and bracket directly.
        Assert.Contains($"data-sort=\"{new DateTime(2024, 1, 10).Ticks}\">2024-01-10", html);
        Assert.Contains($"data-sort=\"{new DateTime(2024, 3, 20).Ticks}\">2024-03-20", html);
    }

    [Fact]
    public void BuildHtml_WithResults_ContainsFilterInput()
    {
        var svc = new SearchHtmlExportService();
        string html = svc.BuildHtml(new List<SearchResult> { MakeSample() }, null);

        // Any occurrence of "filter" satisfies this check, whether it is in markup or in script.
        Assert.Contains("filter", html);
    }

    [Fact]
    public void BuildHtml_WithEmptyList_ReturnsValidHtml()
    {
        var svc = new SearchHtmlExportService();
        // An empty result list must still produce a full document with its doctype.
        string html = svc.BuildHtml(new List<SearchResult>(), null);

        Assert.Contains("<!DOCTYPE html>", html);
    }

    /// <summary>
    /// This is the same helper shape as in the other export tests: the first slot is the MSP logo
    /// and the second is the client logo.
    /// </summary>
    private static ReportBranding MakeBranding(bool msp = true, bool client = false) =>
        new(
            msp ? new LogoData { Base64 = "bXNw", MimeType = "image/png" } : null,
            client ? new LogoData { Base64 = "Y2xpZW50", MimeType = "image/jpeg" } : null
        );

    [Fact]
    public void BuildHtml_WithBranding_ContainsLogoImg()
    {
        var svc = new SearchHtmlExportService();
        string html = svc.BuildHtml(new List<SearchResult> { MakeSample() }, MakeBranding(true, false));
        Assert.Contains("data:image/png;base64,bXNw", html);
    }
}
