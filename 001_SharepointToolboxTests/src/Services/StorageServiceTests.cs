/*
 * Builds one HR site in StandInTenant.Current with two libraries, nested files, versions and a
 * recycled file. StorageService's counts and sizes are checked after StorageViewModel.Flatten
 * turns the node tree into a list in display order. The first test also collects file-type metrics
 * and passes nodes and metrics to the CSV and HTML exporters. The second checks a folder row at
 * depth 1, and the last two pin StorageNode.VersionSizeBytes as total minus file stream, floored
 * at zero.
 */
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharepointToolbox.ViewModels.Tabs;
using SharePointStandIn;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// The Storage tab's scan as StorageViewModel runs it (its RunOperationAsync touches WPF's
/// dispatcher): one context per site, CollectStorageAsync with the options it builds, the tree
/// flattened into Results, then the file types, written by both exporters.
/// </summary>
[Collection("StandInTenant")]
public class StorageServiceTests
{
    /// <summary>
    /// Sizes are whole mebibytes, so every expected total can be written as a multiple of MB.
    /// </summary>
    private const long MB = 1024 * 1024;
    private const string SiteUrl = "https://contoso.sharepoint.com/sites/hr";

    /// <summary>
    /// HR holds Documents (a.docx 1 MB + a 1 MB version, b.pdf 2 MB, and Reports/ with c.xlsx 4 MB +
    /// a 2 MB version and d.docx 1 MB), Archive (e.zip 3 MB, f.pdf 1 MB) and a 1 MB file in its
    /// recycle bin.
    /// </summary>
    private static ClientContext TwoLibraries()
    {
        // Replaces the shared tenant, so each test starts from this exact layout. The returned
        // context is disposed by the caller's using.
        StandInTenant.Current = new StandInTenant
        {
            Sites =
            {
                new SiteData
                {
                    Url = SiteUrl, Title = "HR",
                    RecycleBin = { new RecycleBinItemData { Title = "old.docx", LeafName = "old.docx", DirName = "sites/hr/Shared Documents", Size = MB } },
                    Lists =
                    {
                        new ListData
                        {
                            Title = "Documents", Name = "Shared Documents",
                            Files =
                            {
                                new FileData { Name = "a.docx", Length = MB, Modified = new DateTime(2024, 5, 1), Versions = { new VersionData { ID = 1, Size = MB } } },
                                new FileData { Name = "b.pdf", Length = 2 * MB },
                            },
                            Folders =
                            {
                                new FolderData
                                {
                                    Name = "Reports",
                                    Files =
                                    {
                                        new FileData { Name = "c.xlsx", Length = 4 * MB, Versions = { new VersionData { ID = 1, Size = 2 * MB } } },
                                        new FileData { Name = "d.docx", Length = MB },
                                    },
                                },
                            },
                        },
                        new ListData
                        {
                            Title = "Archive", Name = "Archive",
                            Files = { new FileData { Name = "e.zip", Length = 3 * MB }, new FileData { Name = "f.pdf", Length = MB } },
                        },
                    },
                },
            },
        };
        return new ClientContext(SiteUrl);
    }

    /// <summary>
    /// Flatten lists a parent before its children and keeps sibling order, e.g. Documents, then
    /// Reports, then Archive.
    /// </summary>
    private static async Task<List<StorageNode>> ScanAsync(ClientContext ctx, StorageScanOptions options) =>
        StorageViewModel.Flatten(await new StorageService().CollectStorageAsync(ctx, options, new Progress<OperationProgress>(), CancellationToken.None)).ToList();

    [Fact]
    public async Task CollectStorageAsync_ReturnsLibraryNodes_ForDocumentLibraries()
    {
        // The view model's default options: one row per library, library depth, recycle bin on.
        using var ctx = TwoLibraries();
        var nodes = await ScanAsync(ctx, new StorageScanOptions(
            PerLibrary: true, IncludeSubsites: false, FolderDepth: 0, IncludeHiddenLibraries: true,
            IncludePreservationHold: true, IncludeListAttachments: true, IncludeRecycleBin: true));
        var metrics = await new StorageService().CollectFileTypeMetricsAsync(ctx, new Progress<OperationProgress>(), CancellationToken.None);

        // The recycle-bin item becomes its own node after the libraries, named by its title.
        Assert.Equal(["Documents", "Archive", "old.docx"], nodes.Select(n => n.Name));
        var docs = nodes[0];
        // Documents holds 4 files (a, b, c, d). File streams are 1+2+4+1 = 8 MB, versions are 1+2
        // = 3 MB, and the total is 11 MB.
        Assert.Equal((4L, 11 * MB, 8 * MB, 3 * MB), (docs.TotalFileCount, docs.TotalSizeBytes, docs.FileStreamSizeBytes, docs.VersionSizeBytes));
        // Archive: 2 files, 3+1 = 4 MB, no versions.
        Assert.Equal((2L, 4 * MB, 0L), (nodes[1].TotalFileCount, nodes[1].TotalSizeBytes, nodes[1].VersionSizeBytes));
        // The expected Url is the tenant root followed by the item's DirName and LeafName.
        Assert.Equal((StorageNodeKind.RecycleBin, MB, SiteUrl + "/Shared Documents/old.docx"), (nodes[2].Kind, nodes[2].TotalSizeBytes, nodes[2].Url));
        // Metrics count current file streams only, excluding versions and the recycle bin: .xlsx 4
        // (not 6), .pdf 2+1, .zip 3, .docx 1+1 (old.docx excluded). The 3 MB tie sorts by
        // extension.
        Assert.Equal([".xlsx:4", ".pdf:3", ".zip:3", ".docx:2"],
            metrics.OrderByDescending(m => m.TotalSizeBytes).ThenBy(m => m.Extension)
                   .Select(m => $"{m.Extension}:{m.TotalSizeBytes / MB}"));

        var dir = Directory.CreateTempSubdirectory().FullName;
        // Single mode writes one file per format at the given path.
        await new StorageCsvExportService().WriteAsync(nodes, metrics, Path.Combine(dir, "s.csv"), ReportSplitMode.Single, CancellationToken.None);
        await new StorageHtmlExportService().WriteAsync(nodes, metrics, Path.Combine(dir, "s.html"),
            ReportSplitMode.Single, HtmlSplitLayout.SeparateFiles, CancellationToken.None);
        var csv = await System.IO.File.ReadAllTextAsync(Path.Combine(dir, "s.csv"));
        var html = await System.IO.File.ReadAllTextAsync(Path.Combine(dir, "s.html"));

        // Sizes are MB with two decimals, total 11.00 then versions 3.00. The date is a.docx's
        // Modified, the only one set in Documents.
        Assert.Contains("Documents,HR,4,11.00,3.00,2024-05-01", csv);
        Assert.Contains("Archive,HR,2,4.00,0.00,", csv);
        // .xlsx: 4.00 MB across one file.
        Assert.Contains(".xlsx,4.00,1", csv);
        // Stat cards (in the current culture): 16 MB in all (11 + 4 + 1), 3 MB of it versions.
        Assert.Contains($">{16.0:F2} MB<", html);
        Assert.Contains($">{3.0:F2} MB<", html);
    }

    [Fact]
    public async Task CollectStorageAsync_WithFolderDepth1_ReturnsSubfolderNodes()
    {
        // Folder depth 1 with the recycle bin turned off.
        using var ctx = TwoLibraries();
        // All other options keep their defaults.
        var nodes = await ScanAsync(ctx, new StorageScanOptions(FolderDepth: 1, IncludeRecycleBin: false));

        Assert.Equal(["Documents", "Reports", "Archive"], nodes.Select(n => n.Name));
        var reports = nodes[1];
        // Reports: c.xlsx 4 + d.docx 1 + 2 MB of versions = 7 MB over 2 files, indented one level
        // under its library.
        Assert.Equal((1, 2L, 7 * MB, 2 * MB), (reports.IndentLevel, reports.TotalFileCount, reports.TotalSizeBytes, reports.VersionSizeBytes));
        Assert.Equal(SiteUrl + "/Shared Documents/Reports", reports.Url);
        // Listing Reports separately does not reduce the library's total; the folder stays counted
        // in Documents.
        Assert.Equal(11 * MB, nodes[0].TotalSizeBytes);
    }

    [Xunit.Fact]
    public void StorageNode_VersionSizeBytes_IsNonNegative()
    {
        var node = new SharepointToolbox.Core.Models.StorageNode
        {
            TotalSizeBytes = 1000,
            FileStreamSizeBytes = 1200
        };

        // 1000 - 1200 would be -200; VersionSizeBytes floors it at 0.
        Xunit.Assert.Equal(0L, node.VersionSizeBytes);
    }

    [Xunit.Fact]
    public void StorageNode_VersionSizeBytes_IsCorrectWhenPositive()
    {
        var node = new SharepointToolbox.Core.Models.StorageNode
        {
            TotalSizeBytes = 5000,
            FileStreamSizeBytes = 3000
        };

        // 5000 - 3000 = 2000.
        Xunit.Assert.Equal(2000L, node.VersionSizeBytes);
    }
}
