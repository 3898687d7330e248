/*
 * Tests the duplicate grouping key and the duplicate scans. MakeKey and its five tests are pure
 * string checks and need no tenant. The scan tests each replace the static StandInTenant.Current,
 * run DuplicatesService once per site through ScanAsync, and compare group names, keys, item
 * paths, site and library fields. The files test also writes the groups through the CSV and HTML
 * exporters into temp files and reads the text back. Because the tenant is static state, the class
 * joins the StandInTenant collection, which stops xUnit from running it in parallel with other
 * tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharePointStandIn;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// Tests the duplicate grouping key, using a local copy of the key rule rather than a call into the
/// service, and the scans over the stand-in tenant.
/// </summary>
[Collection("StandInTenant")]
public class DuplicatesServiceTests
{
    /// <summary>
    /// Builds the key from the lowercased name, then, in a fixed order, the size, the created date,
    /// the modified date, the subfolder count and the file count. Each part is added only when its
    /// option is on and the value is present, and the parts are joined with "|". For example,
    /// "Report.docx" with size 1024 and MatchSize gives "report.docx|1024". A missing value is
    /// skipped rather than marked, so an item without a size gets the same key as its bare name.
    /// </summary>
    private static string MakeKey(DuplicateItem item, DuplicateScanOptions opts)
    {
        var parts = new List<string> { item.Name.ToLowerInvariant() };
        if (opts.MatchSize && item.SizeBytes.HasValue) parts.Add(item.SizeBytes.Value.ToString());
        // .Date drops the time of day and the value is written as year-month-day, so items created
        // on the same day at different times share this part.
        if (opts.MatchCreated && item.Created.HasValue) parts.Add(item.Created!.Value.Date.ToString("yyyy-MM-dd"));
        if (opts.MatchModified && item.Modified.HasValue) parts.Add(item.Modified!.Value.Date.ToString("yyyy-MM-dd"));
        if (opts.MatchSubfolderCount && item.FolderCount.HasValue) parts.Add(item.FolderCount.Value.ToString());
        if (opts.MatchFileCount && item.FileCount.HasValue) parts.Add(item.FileCount.Value.ToString());
        return string.Join("|", parts);
    }

    [Fact]
    public void MakeKey_NameOnly_ReturnsLowercaseName()
    {
        var item = new DuplicateItem { Name = "Report.docx", SizeBytes = 1000 };
        // The six flags after the mode are read as size, created, modified, subfolder count, file
        // count and one more flag, as the expected keys of these tests show; here all are off.
        var opts = new DuplicateScanOptions("Files", false, false, false, false, false, false, null);
        // With every match flag off the size is ignored and only the lowercased name is left.
        Assert.Equal("report.docx", MakeKey(item, opts));
    }

    [Fact]
    public void MakeKey_WithSizeMatch_AppendsSizeToKey()
    {
        var item = new DuplicateItem { Name = "Report.docx", SizeBytes = 1024 };
        var opts = new DuplicateScanOptions("Files", true, false, false, false, false, false, null);
        Assert.Equal("report.docx|1024", MakeKey(item, opts));
    }

    [Fact]
    public void MakeKey_WithCreatedAndModified_AppendsDateStrings()
    {
        var item = new DuplicateItem
        {
            Name = "file.pdf",
            SizeBytes = 500,
            Created = new DateTime(2024, 3, 15),
            Modified = new DateTime(2024, 6, 1)
        };
        var opts = new DuplicateScanOptions("Files", false, true, true, false, false, false, null);
        // The created date comes before the modified date because MakeKey appends them in that
        // order.
        Assert.Equal("file.pdf|2024-03-15|2024-06-01", MakeKey(item, opts));
    }

    [Fact]
    public void MakeKey_SameKeyForSameItems_GroupsCorrectly()
    {
        var opts = new DuplicateScanOptions("Files", true, false, false, false, false, false, null);
        var item1 = new DuplicateItem { Name = "Budget.xlsx", SizeBytes = 2048 };
        var item2 = new DuplicateItem { Name = "BUDGET.xlsx", SizeBytes = 2048 };
        // The names differ only in case, and ToLowerInvariant makes them equal, so the two items
        // would fall in one group.
        Assert.Equal(MakeKey(item1, opts), MakeKey(item2, opts));
    }

    [Fact]
    public void MakeKey_DifferentSize_ProducesDifferentKeys()
    {
        var opts = new DuplicateScanOptions("Files", true, false, false, false, false, false, null);
        var item1 = new DuplicateItem { Name = "file.docx", SizeBytes = 100 };
        var item2 = new DuplicateItem { Name = "file.docx", SizeBytes = 200 };
        // Same name, sizes 100 and 200: "file.docx|100" against "file.docx|200".
        Assert.NotEqual(MakeKey(item1, opts), MakeKey(item2, opts));
    }

    private const string Hr = "https://contoso.sharepoint.com/sites/hr";
    private const string Finance = "https://contoso.sharepoint.com/sites/finance";

    /// <summary>
    /// Every file gets the same created and modified dates, so only the name and size can separate
    /// files in the scans below.
    /// </summary>
    private static FileData F(string name, long size) =>
        new() { Name = name, Length = size, Created = new DateTime(2024, 3, 1), Modified = new DateTime(2024, 3, 2) };

    /// <summary>
    /// Builds a "Projects" folder with one subfolder and the given number of 10-byte files.
    /// Projects("a", 2) counts as 1 subfolder and 2 files, while Projects("c", 1) counts as 1 and
    /// 1, so it keys apart.
    /// </summary>
    private static FolderData Projects(string sub, int files) => new()
    {
        Name = "Projects",
        Folders = { new FolderData { Name = sub } },
        Files = Enumerable.Range(1, files).Select(i => F($"plan{i}.docx", 10)).ToList()
    };

    /// <summary>The view model's loop: one scan per selected site, the groups of each appended.</summary>
    private static async Task<List<DuplicateGroup>> ScanAsync(DuplicateScanOptions options, params string[] sites)
    {
        // Groups are appended site by site and never merged, so equal files in two different
        // selected sites do not form one group.
        var groups = new List<DuplicateGroup>();
        foreach (var site in sites)
            groups.AddRange(await new DuplicatesService().ScanDuplicatesAsync(
                new ClientContext(site), options, new Progress<OperationProgress>(), default));
        return groups;
    }

    /// <summary>
    /// The duplicates tab's job in files mode over two selected sites with the view model's default
    /// options (same name and size, no library, no subsites): each site's two same-sized copies form
    /// one group of that site, the larger copy, the subsite's copy and the unselected site stay out,
    /// each row carries its own site and library, and both exporters write the groups. With subsites
    /// included the subsite's copy joins, labelled with the subsite.
    /// </summary>
    [Fact]
    public async Task ScanDuplicatesAsync_Files_SelectedSites_GroupsByCompositeKey()
    {
        // In HR, the 1024-byte report.docx sits in Shared Documents and Archive, a 2048-byte copy
        // sits in Old, and another 1024-byte copy sits in the subsite's Drafts; notes.txt has no
        // twin. Finance has two equal budget.xlsx files. Legal has matching copies but is never
        // scanned.
        StandInTenant.Current = new StandInTenant
        {
            Sites =
            {
                new SiteData { Url = Hr, Title = "HR", Lists =
                {
                    new ListData { Title = "Documents", Name = "Shared Documents", Files = { F("report.docx", 1024), F("notes.txt", 5) } },
                    new ListData { Title = "Archive", Files = { F("Report.docx", 1024) } },
                    new ListData { Title = "Old", Files = { F("report.docx", 2048) } },
                },
                Subsites = { new SiteData { Url = Hr + "/team", Title = "Team", Lists = { new ListData { Title = "Drafts", Files = { F("report.docx", 1024) } } } } } },
                new SiteData { Url = Finance, Title = "Finance", Lists =
                {
                    new ListData { Title = "Documents", Name = "Shared Documents", Files = { F("budget.xlsx", 7) } },
                    new ListData { Title = "Archive", Files = { F("budget.xlsx", 7) } },
                } },
                new SiteData { Url = "https://contoso.sharepoint.com/sites/legal", Title = "Legal", Lists =
                {
                    new ListData { Title = "Documents", Name = "Shared Documents", Files = { F("report.docx", 1024), F("budget.xlsx", 7) } },
                } },
            }
        };
        // Only size matching is on, so the key here is the lowercased name and the size.
        var options = new DuplicateScanOptions("Files", true, false, false, false, false, false, null);

        // Only HR and Finance are passed, so the Legal site is left out.
        var groups = await ScanAsync(options, Hr, Finance);

        // The expected name shows the Archive copy's casing followed by the libraries in
        // alphabetical order. The HR group comes first because HR is scanned first. notes.txt and
        // the 2048-byte copy form no group.
        Assert.Equal(["Report.docx (Archive, Shared Documents)", "budget.xlsx (Archive, Shared Documents)"], groups.Select(g => g.Name));
        // Paths are built from the site URL and the library's Name ("Shared Documents"), not its
        // Title ("Documents").
        Assert.Equal([Hr + "/Archive/Report.docx", Hr + "/Shared Documents/report.docx"], groups[0].Items.Select(i => i.Path).OrderBy(p => p));
        // Items are sorted within each group only, so the groups stay in site order: both HR rows,
        // then both Finance rows. The Library field also shows the Name, not the Title.
        Assert.Equal(["HR|Archive", "HR|Shared Documents", "Finance|Archive", "Finance|Shared Documents"],
            groups.SelectMany(g => g.Items.Select(i => i.SiteTitle + "|" + i.Library).Order()));

        // The with expression makes a copy of the options with subsites on, and HR alone is
        // scanned; the subsite's copy joins the existing group instead of starting a new one.
        var withSubsites = Assert.Single(await ScanAsync(options with { IncludeSubsites = true }, Hr));
        Assert.Equal("Report.docx (Archive, Drafts, Shared Documents)", withSubsites.Name);
        var fromSubsite = Assert.Single(withSubsites.Items, i => i.Library == "Drafts");
        // The subsite row carries the subsite's own URL and title, not those of the parent site.
        Assert.Equal((Hr + "/team", "Team"), (fromSubsite.SiteUrl, fromSubsite.SiteTitle));

        // GetTempFileName creates empty files that the exporters overwrite; the finally block
        // deletes both even when an assertion fails.
        var csv = Path.GetTempFileName();
        var html = Path.GetTempFileName();
        try
        {
            await new DuplicatesCsvExportService().WriteAsync(groups, csv, ReportSplitMode.Single, default);
            await new DuplicatesHtmlExportService().WriteAsync(groups, html, ReportSplitMode.Single, HtmlSplitLayout.SeparateFiles, default);
            var text = await System.IO.File.ReadAllTextAsync(csv);
            // Every CSV field is quoted; the summary line counts the two groups.
            Assert.Contains("\"duplicate groups found\",\"2\"", text);
            // Each expected row holds the group name, the figure 2 that matches the group's two
            // copies, then the site title, file name and library of the Archive copy.
            Assert.Contains("\"1\",\"Report.docx (Archive, Shared Documents)\",\"2\",\"HR\",\"Report.docx\",\"Archive\"", text);
            Assert.Contains("\"1\",\"budget.xlsx (Archive, Shared Documents)\",\"2\",\"Finance\",\"budget.xlsx\",\"Archive\"", text);
            // Neither the Old library's copy nor anything from the unscanned site appears in the
            // export.
            Assert.DoesNotContain("/Old/", text);
            Assert.DoesNotContain("legal", text);
            var page = await System.IO.File.ReadAllTextAsync(html);
            // The HTML report shows a copies badge and plain library cells.
            Assert.Contains("<span class=\"badge badge-dup\">2 copies</span>", page);
            Assert.Contains("<td>Shared Documents</td>", page);
        }
        finally
        {
            System.IO.File.Delete(csv);
            System.IO.File.Delete(html);
        }
    }

    /// <summary>
    /// Folders mode: only folder rows (FSObjType 1) are keyed, by name and their direct subfolder and
    /// file counts, so the files inside the folders form no group; a subsite's folders count only with
    /// subsites included.
    /// </summary>
    [Fact]
    public async Task ScanDuplicatesAsync_Folders_UsesCamlFSObjType1()
    {
        // Documents and Archive each hold Projects with 1 subfolder and 2 files, so they share a
        // key. Old's Projects has 1 file, so it keys apart. The subsite's Drafts matches but is
        // scanned only when subsites are included.
        StandInTenant.Current = new StandInTenant
        {
            Sites = { new SiteData { Url = Hr, Lists =
            {
                new ListData { Title = "Documents", Name = "Shared Documents", Folders = { Projects("a", 2) } },
                new ListData { Title = "Archive", Folders = { Projects("b", 2) } },
                new ListData { Title = "Old", Folders = { Projects("c", 1) } },
            },
            Subsites = { new SiteData { Url = Hr + "/team", Title = "Team", Lists = { new ListData { Title = "Drafts", Folders = { Projects("d", 2) } } } } } } }
        };
        // Folders mode with size, subfolder count and file count switched on.
        var options = new DuplicateScanOptions("Folders", true, false, false, true, true, false, null);

        var group = Assert.Single(await ScanAsync(options, Hr));
        // Size matching is on, yet the key has no size part. plan1.docx and plan2.docx each sit in
        // two matching folders and would group in files mode, so a single group shows that only
        // the folders were keyed.
        Assert.Equal("projects|1|2", group.GroupKey);
        Assert.Equal([Hr + "/Archive/Projects", Hr + "/Shared Documents/Projects"], group.Items.Select(i => i.Path).OrderBy(p => p));

        var withSubsites = Assert.Single(await ScanAsync(options with { IncludeSubsites = true }, Hr));
        // With subsites the Drafts folder joins the same group, which makes three paths.
        Assert.Equal([Hr + "/Archive/Projects", Hr + "/Shared Documents/Projects", Hr + "/team/Drafts/Projects"],
            withSubsites.Items.Select(i => i.Path).OrderBy(p => p));
    }
}
