/*
 * Tests FolderStructureService. BuildUniquePaths turns level rows into slash-joined folder paths,
 * with no duplicates and parents before children. The other tests cover
 * FolderStructureRow.BuildPath, the failed-items CSV for plain string paths, and an end-to-end
 * CreateFoldersAsync run. That run reads the tab's embedded example CSV through
 * CsvValidationService, creates the folders in a library placed on StandInTenant.Current, and then
 * walks that library's folder tree to compare the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.ViewModels.Tabs;
using SharePointStandIn;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// xUnit never runs tests of one collection in parallel, which matters because
/// StandInTenant.Current is static state shared with the other classes in this collection.
/// </summary>
[Collection("StandInTenant")]
public class FolderStructureServiceTests
{
    [Fact]
    public void FolderStructureService_Implements_IFolderStructureService()
    {
        // The check runs on the types alone, so no service or context is built.
        Assert.True(typeof(IFolderStructureService).IsAssignableFrom(typeof(FolderStructureService)));
    }

    [Fact]
    public void BuildUniquePaths_FromExampleCsv_ReturnsParentFirst()
    {
        var rows = new List<FolderStructureRow>
        {
            new() { Level1 = "Administration", Level2 = "Comptabilite", Level3 = "Factures" },
            new() { Level1 = "Administration", Level2 = "Comptabilite", Level3 = "Bilans" },
            new() { Level1 = "Administration", Level2 = "Ressources Humaines" },
            new() { Level1 = "Projets", Level2 = "Projet Alpha", Level3 = "Documents" },
        };

        // Each row gives one path per non-empty prefix: Administration, Comptabilite, Factures
        // gives Administration, Administration/Comptabilite and
        // Administration/Comptabilite/Factures.
        var paths = FolderStructureService.BuildUniquePaths(rows);

        // Verify all expected paths are present
        Assert.Contains("Administration", paths);
        Assert.Contains("Administration/Comptabilite", paths);
        Assert.Contains("Administration/Comptabilite/Factures", paths);
        Assert.Contains("Administration/Comptabilite/Bilans", paths);
        Assert.Contains("Projets", paths);
        Assert.Contains("Projets/Projet Alpha", paths);

        // Verify parent-first ordering (Administration before Administration/Comptabilite)
        var adminIndex = paths.ToList().IndexOf("Administration");
        var comptaIndex = paths.ToList().IndexOf("Administration/Comptabilite");
        // Only this one parent-child pair is checked for order here; the async test below checks
        // every pair.
        Assert.True(adminIndex < comptaIndex);
    }

    [Fact]
    public void BuildUniquePaths_DuplicateRows_Deduplicated()
    {
        var rows = new List<FolderStructureRow>
        {
            new() { Level1 = "A", Level2 = "B" },
            new() { Level1 = "A", Level2 = "B" },
            new() { Level1 = "A", Level2 = "C" },
        };

        var paths = FolderStructureService.BuildUniquePaths(rows);

        // The rows give A, A/B and A/C: the repeated row and the repeated prefix A are each
        // counted once.
        Assert.Equal(3, paths.Count);
    }

    [Fact]
    public void BuildUniquePaths_EmptyLevels_StopsAtLastNonEmpty()
    {
        var rows = new List<FolderStructureRow>
        {
            new() { Level1 = "Root", Level2 = "", Level3 = "", Level4 = "" }
        };

        var paths = FolderStructureService.BuildUniquePaths(rows);

        Assert.Single(paths);
        // Empty deeper levels add neither a path nor a trailing slash.
        Assert.Equal("Root", paths[0]);
    }

    [Fact]
    public void FolderStructureRow_BuildPath_ReturnsCorrectPath()
    {
        var row = new FolderStructureRow { Level1 = "Admin", Level2 = "HR", Level3 = "Contracts", Level4 = "" };
        // The empty Level4 is left out, so three segments are joined with no trailing "/".
        Assert.Equal("Admin/HR/Contracts", row.BuildPath());
    }

    [Fact]
    public void FailedFolders_ExportCsv_WritesOnePathColumn()
    {
        // The tab exports its failed folder paths: plain strings, with no members to map.
        var failed = new[] { BulkItemResult<string>.Failed("Projets/Projet Alpha", "Access denied") };
        // ReplaceLineEndings lets the split on "\n" work whatever newline the builder writes.
        var lines = new BulkResultCsvExportService().BuildFailedItemsCsv(failed).ReplaceLineEndings("\n").Split('\n');
        Assert.Equal("Path,Error,Timestamp", lines[0]);
        // Only the start of the row is checked because the timestamp changes on every run; these
        // fields are written unquoted.
        Assert.StartsWith("Projets/Projet Alpha,Access denied,", lines[1]);
    }

    [Fact]
    public async Task CreateFoldersAsync_ValidRows_CreatesFolders()
    {
        // The tab's embedded example, found by name suffix as LoadExampleCommand does.
        var assembly = typeof(FolderStructureViewModel).Assembly;
        // Single throws if no resource name, or more than one, ends with the file name.
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith("folder_structure.csv"));
        // Only valid rows are kept, and each one's Record is passed to the service.
        var rows = new CsvValidationService().ParseAndValidateFolders(assembly.GetManifestResourceStream(name)!)
            .Where(r => r.IsValid).Select(r => r.Record).ToList();
        // The library object is kept in a variable so its folder tree can be walked after the
        // folders are created.
        var library = new ListData { Title = "Documents", Name = "Shared Documents" };
        StandInTenant.Current = new StandInTenant
        {
            Sites = { new SiteData { Url = "https://contoso.sharepoint.com/sites/hr", Title = "HR", Lists = { library } } }
        };

        // The view model connects to the site URL typed in the tab and passes the library title.
        var summary = await new FolderStructureService().CreateFoldersAsync(
            new ClientContext("https://contoso.sharepoint.com/sites/hr"), "Documents", rows,
            new Progress<OperationProgress>(), CancellationToken.None);

        // The stand-in refuses a folder whose parent is missing, so no failure means parents came
        // first; the order of the results shows it too.
        Assert.False(summary.HasFailures);
        var order = summary.Results.Select(r => r.Item!).ToList();
        // For each path that contains "/", the text before the last slash is its parent, and that
        // parent must appear earlier in the results. For example, "Projets" must come before
        // "Projets/Projet Alpha".
        Assert.All(order, p => Assert.True(!p.Contains('/') || order.IndexOf(p[..p.LastIndexOf('/')]) < order.IndexOf(p)));
        // Recursively lists every folder under f: each child yields its own path and then its
        // descendants' paths, built from the prefix at, which starts as "" for the library.
        IEnumerable<string> Paths(FolderData f, string at) =>
            f.Folders.SelectMany(c => Paths(c, at + c.Name + "/").Prepend(at + c.Name));
        // The ordinal sort puts the created paths in the same order as the expected list. The list
        // has exactly eight entries, so any extra or repeated folder also fails the test.
        Assert.Equal(
            new[]
            {
                "Administration", "Administration/Comptabilite", "Administration/Comptabilite/Bilans",
                "Administration/Comptabilite/Factures", "Administration/Ressources Humaines",
                "Projets", "Projets/Projet Alpha", "Projets/Projet Alpha/Documents",
            },
            Paths(library, "").Order(StringComparer.Ordinal));
    }
}
