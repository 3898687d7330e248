/*
 * Exercises SearchService.SearchFilesAsync over an in-memory tenant with one ClientContext and one
 * SearchOptions per site. The first test seeds three sites with files that each miss one
 * condition: name, year, author, extension, version history or an unsearched site. It checks that
 * exactly four paths survive, that naming a library narrows the search, and that both exporters
 * write those rows. The other tests cover paging up to MaxResults and the 4096-character KQL
 * limit.
 */
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharePointStandIn;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// SearchServiceTests — interface and behavior tests for ISearchService.
/// </summary>
[Collection("StandInTenant")]
public class SearchServiceTests
{
    private const string Hr = "https://contoso.sharepoint.com/sites/hr";
    private const string Finance = "https://contoso.sharepoint.com/sites/finance";

    /// <summary>
    /// Size is fixed at 10 bytes; created is 1 March and modified is 2 March of the given year.
    /// Only name, author and year vary.
    /// </summary>
    private static FileData F(string name, string author, int year) =>
        new() { Name = name, Author = author, Length = 10, Created = new DateTime(year, 3, 1), Modified = new DateTime(year, 3, 2) };

    /// <summary>The options SearchViewModel builds for one site (parsed extensions, ticked bounds only, trimmed URL).</summary>
    private static SearchOptions Options(string[] extensions, string? library, int maxResults, string site = Hr) =>
        new(extensions, "^Report", new DateTime(2024, 1, 1), null, null, null, "alice@contoso.com", null,
            library, maxResults, site);

    /// <summary>
    /// The search tab's job over the sites the user picked, one search per site as the view model runs
    /// it: each matching file of the selected sites comes back once, none of the unselected site's,
    /// version-history copies dropped; a library narrows one site's search to it; both exporters write
    /// the rows.
    /// </summary>
    [Fact]
    public async Task SearchFilesAsync_SelectedSitesOnly_FiltersLibrary_DropsVersionHistory_AndExports()
    {
        // Options filters on ^Report, a 2024-01-01 date bound and author alice. Of HR's Documents
        // only Report 2024.docx and Report draft.pdf pass: the old report is from 2023, bob's has
        // another author, Notes fails the pattern, xlsx is not a listed extension, and the
        // _vti_history copy is version history. Archive's copy is a separate path and counts.
        StandInTenant.Current = new StandInTenant
        {
            Sites =
            {
                new SiteData { Url = Hr, Lists =
                {
                    new ListData { Title = "Documents", Name = "Shared Documents",
                        Files = { F("Report 2024.docx", "alice@contoso.com", 2024), F("Report draft.pdf", "alice@contoso.com", 2024),
                                  F("Report old.docx", "alice@contoso.com", 2023), F("Report bob.docx", "bob@contoso.com", 2024),
                                  F("Notes.docx", "alice@contoso.com", 2024), F("Report.xlsx", "alice@contoso.com", 2024) },
                        Folders = { new FolderData { Name = "_vti_history", Files = { F("Report 2024.docx", "alice@contoso.com", 2024) } } } },
                    new ListData { Title = "Archive", Files = { F("Report 2024.docx", "alice@contoso.com", 2024) } },
                } },
                new SiteData { Url = Finance, Lists =
                {
                    new ListData { Title = "Documents", Name = "Shared Documents", Files = { F("Report 2024.docx", "alice@contoso.com", 2024) } },
                } },
                new SiteData { Url = "https://contoso.sharepoint.com/sites/legal", Lists =
                {
                    new ListData { Title = "Documents", Name = "Shared Documents", Files = { F("Report secret.pdf", "alice@contoso.com", 2024) } },
                } },
            }
        };

        var results = new List<SearchResult>();
        // Only Hr and Finance are searched; the legal site's file must never come back.
        foreach (var site in new[] { Hr, Finance })
            results.AddRange(await new SearchService().SearchFilesAsync(
                new ClientContext(site), Options(["pdf", "docx"], null, 5000, site), new Progress<OperationProgress>(), default));

        // Results are sorted ordinally before comparing, so the service's own return order is not
        // under test.
        Assert.Equal(
            [Finance + "/Shared Documents/Report 2024.docx", Hr + "/Archive/Report 2024.docx",
             Hr + "/Shared Documents/Report 2024.docx", Hr + "/Shared Documents/Report draft.pdf"],
            results.Select(r => r.Path).OrderBy(p => p, StringComparer.Ordinal).ToArray());

        // The library is passed as "Shared Documents", the list's Name rather than its Title, and
        // Archive's copy drops out.
        var inLibrary = await new SearchService().SearchFilesAsync(
            new ClientContext(Hr), Options(["pdf", "docx"], "Shared Documents", 5000), new Progress<OperationProgress>(), default);
        Assert.Equal(
            [Hr + "/Shared Documents/Report 2024.docx", Hr + "/Shared Documents/Report draft.pdf"],
            inLibrary.Select(r => r.Path).OrderBy(p => p).ToArray());

        var csv = Path.GetTempFileName();
        var html = Path.GetTempFileName();
        try
        {
            await new SearchCsvExportService().WriteAsync(results, csv, default);
            await new SearchHtmlExportService().WriteAsync(results, html, default);
            // Skip(1) drops the header. After sorting, the three "Report 2024.docx" rows come
            // first and draft.pdf is last.
            var lines = (await System.IO.File.ReadAllLinesAsync(csv)).Skip(1).OrderBy(l => l).ToArray();
            Assert.Equal(4, lines.Length);
            Assert.StartsWith("Report 2024.docx,docx,", lines[0]);
            // Dates are written as yyyy-MM-dd, with created before author and author before
            // modified.
            Assert.Contains(",2024-03-01,alice@contoso.com,2024-03-02,", lines[3]);
            var page = await System.IO.File.ReadAllTextAsync(html);
            Assert.Contains("<td>Report draft.pdf</td>", page);
            Assert.DoesNotContain("Notes.docx", page);
            // Neither the filtered-out Notes.docx nor the legal site's file may reach the page.
            Assert.DoesNotContain("secret", page);
        }
        finally
        {
            System.IO.File.Delete(csv);
            System.IO.File.Delete(html);
        }
    }

    /// <summary>Pages of 500 are read one after another until MaxResults is reached.</summary>
    [Fact]
    public async Task SearchFilesAsync_PagesUntilMaxResults()
    {
        var library = new ListData { Title = "Documents", Name = "Shared Documents" };
        // 1200 matches against a cap of 1000 means two full pages of 500 and a third page never
        // read. Distinct shows that no page was returned twice.
        for (var i = 0; i < 1200; i++) library.Files.Add(F($"Report {i:D4}.docx", "alice@contoso.com", 2024));
        StandInTenant.Current = new StandInTenant { Sites = { new SiteData { Url = Hr, Lists = { library } } } };

        var results = await new SearchService().SearchFilesAsync(
            new ClientContext(Hr), Options(["docx"], null, 1000), new Progress<OperationProgress>(), default);

        Assert.Equal(1000, results.Select(r => r.Path).Distinct().Count());
    }

    [Fact]
    public async Task SearchFilesAsync_TooManyExtensions_ThrowsKqlLengthMessage()
    {
        // Four hundred names from ext0 to ext399 push the extension clause past 4096 characters.
        var extensions = Enumerable.Range(0, 400).Select(i => $"ext{i}").ToArray();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new SearchService().SearchFilesAsync(
            new ClientContext(Hr), Options(extensions, null, 5000), new Progress<OperationProgress>(), default));

        Assert.Contains("exceeds 4096-character SharePoint Search limit", ex.Message);
    }
}
