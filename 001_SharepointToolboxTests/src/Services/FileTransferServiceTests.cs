/*
 * Pins the transfer contract that callers rely on: the service's interface, the TransferJob
 * defaults, and the exact number of ConflictPolicy and TransferMode values. The transfer tests go
 * through RunAsync, which resets StandInTenant.Current to a source site whose Reports folder holds
 * a.txt, b.txt and c.txt and a destination whose library root already holds an a.txt. It then
 * builds the job and runs TransferAsync. The assertions read the same tenant objects afterwards
 * through SourceFiles and DestFiles, which index into that layout by position.
 */
using System;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Services.Export;
using SharePointStandIn;
using Xunit;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// Checks the transfer defaults and enum shapes that callers depend on, and transfers over the
/// SharePoint stand-in's tenant.
/// </summary>
[Collection("StandInTenant")]
public class FileTransferServiceTests
{
    [Fact]
    public void FileTransferService_Implements_IFileTransferService()
    {
        var sut = new FileTransferService();
        Assert.IsAssignableFrom<IFileTransferService>(sut);
    }

    [Fact]
    public void TransferJob_DefaultValues_AreCorrect()
    {
        var job = new TransferJob();
        // A caller that sets neither property gets a copy that replaces files of the same name.
        Assert.Equal(TransferMode.Copy, job.Mode);
        Assert.Equal(ConflictPolicy.Overwrite, job.ConflictPolicy);
    }

    [Fact]
    public void ConflictPolicy_HasAllValues()
    {
        var values = Enum.GetValues<ConflictPolicy>();
        // The exact count makes this test fail if a policy is added without its handling being
        // considered.
        Assert.Equal(3, values.Length);
        Assert.Contains(ConflictPolicy.Overwrite, values);
        Assert.Contains(ConflictPolicy.Skip, values);
        Assert.Contains(ConflictPolicy.Rename, values);
    }

    [Fact]
    public void TransferMode_HasAllValues()
    {
        var values = Enum.GetValues<TransferMode>();
        Assert.Equal(2, values.Length);
        Assert.Contains(TransferMode.Copy, values);
        Assert.Contains(TransferMode.Move, values);
    }

    // The job as TransferViewModel builds it: folder "Reports" of the source site's Documents to the
    // root of the destination site's Documents, contexts for the two site URLs.
    private const string Src = "https://contoso.sharepoint.com/sites/src", Dst = "https://contoso.sharepoint.com/sites/dst";

    private static Task<BulkOperationSummary<string>> RunAsync(TransferMode mode, ConflictPolicy policy, params string[] selected)
    {
        // Each call replaces the shared tenant, so no files carry over from a previous test.
        StandInTenant.Current = new StandInTenant
        {
            Sites =
            {
                new SiteData { Url = Src, Lists = { new ListData { Title = "Documents", Name = "Shared Documents", Folders =
                    { new FolderData { Name = "Reports", Files = { File("a.txt", "A"), File("b.txt", "B"), File("c.txt", "C") } } } } } },
                new SiteData { Url = Dst, Lists = { new ListData { Title = "Documents", Name = "Shared Documents", Files = { File("a.txt", "old") } } } },
            },
        };
        // Selected paths are relative to the library, such as "Reports/b.txt". When none are
        // passed, all three files move, as the success counts of 3 below show. With an empty
        // destination folder path, the files land directly in the destination library's root.
        var job = new TransferJob
        {
            SourceSiteUrl = Src, SourceLibrary = "Documents", SourceFolderPath = "Reports",
            DestinationSiteUrl = Dst, DestinationLibrary = "Documents", DestinationFolderPath = "",
            Mode = mode, ConflictPolicy = policy, SelectedFilePaths = selected, CopyFolderContents = true,
        };
        return new FileTransferService().TransferAsync(new ClientContext(Src), new ClientContext(Dst), job,
            new Progress<OperationProgress>(), CancellationToken.None);
    }

    private static FileData File(string name, string content) => new() { Name = name, Content = content };

    /// <summary>
    /// Sites[0], Lists[0] and Folders[0] are the source site, its Documents library and the Reports
    /// folder, in the order RunAsync creates them.
    /// </summary>
    private static List<FileData> SourceFiles => StandInTenant.Current.Sites[0].Lists[0].Folders[0].Files;

    /// <summary>
    /// Maps each destination file name to its content. ToDictionary throws on a repeated name, so
    /// two files with the same name would fail here before any comparison.
    /// </summary>
    private static Dictionary<string, string?> DestFiles =>
        StandInTenant.Current.Sites[1].Lists[0].Files.ToDictionary(f => f.Name, f => f.Content);

    [Fact]
    public async Task TransferAsync_OneSelectedFileGone_FailedItemsCsvNamesIt()
    {
        // b.txt exists and gone.txt does not, which gives one success and one failure.
        var summary = await RunAsync(TransferMode.Copy, ConflictPolicy.Skip, "Reports/b.txt", "Reports/gone.txt");
        // The GUID in format N makes the temp file name unique across runs.
        var path = Path.Combine(Path.GetTempPath(), $"transfer_failed_{Guid.NewGuid():N}.csv");
        await new BulkResultCsvExportService().WriteFailedItemsCsvAsync(summary.FailedItems.ToList(), path, CancellationToken.None);
        var lines = System.IO.File.ReadAllLines(path);
        // The file is deleted before the assertions, so a failing assertion does not leave it
        // behind.
        System.IO.File.Delete(path);

        // The missing file does not stop the transfer of b.txt.
        Assert.Equal((1, 1), (summary.SuccessCount, summary.FailedCount));
        Assert.Equal("B", DestFiles["b.txt"]);
        // A header line plus one line for the single failure.
        Assert.Equal(2, lines.Length);
        Assert.Contains("Error", lines[0]);
        // The failed item is named by its server-relative path, which uses the library's Name
        // rather than its Title.
        Assert.StartsWith("/sites/src/Shared Documents/Reports/gone.txt,", lines[1]);
        Assert.Contains("does not exist", lines[1]);
    }

    [Fact]
    public async Task TransferAsync_MoveMode_DeletesSourceAfterCopy()
    {
        var summary = await RunAsync(TransferMode.Move, ConflictPolicy.Rename);

        // Move copies all three files and then deletes each source file, which leaves the Reports
        // folder empty.
        Assert.Equal(3, summary.SuccessCount);
        Assert.Empty(SourceFiles);
        // The clash keeps both: the old file stays, the moved one is named "(1)".
        Assert.Equal(new Dictionary<string, string?> { ["a.txt"] = "old", ["a (1).txt"] = "A", ["b.txt"] = "B", ["c.txt"] = "C" }, DestFiles);
    }

    [Fact]
    public async Task TransferAsync_SkipConflict_DoesNotOverwrite()
    {
        var summary = await RunAsync(TransferMode.Copy, ConflictPolicy.Skip);

        // Under Skip the clashing a.txt still counts as a success but keeps its old content; in
        // copy mode all three source files stay.
        Assert.Equal(3, summary.SuccessCount);
        Assert.Equal(3, SourceFiles.Count);
        Assert.Equal(new Dictionary<string, string?> { ["a.txt"] = "old", ["b.txt"] = "B", ["c.txt"] = "C" }, DestFiles);
    }
}
