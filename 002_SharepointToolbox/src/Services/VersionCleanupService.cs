using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Per-site file version history cleanup.
///
/// Enumerates document libraries + items + file versions via CSOM, computes the retention
/// delete list per VersionCleanupSelectionRules, and deletes in a single ExecuteQueryAsync batch
/// per library.
/// </summary>
public class VersionCleanupService : IVersionCleanupService
{
    private readonly ILogger<VersionCleanupService> _logger;

    public VersionCleanupService(ILogger<VersionCleanupService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Load the titles of all non-hidden document libraries of the site.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListLibraryTitlesAsync(ClientContext ctx, CancellationToken ct)
    {
        // Loads only title, template and hidden flag; the filter below runs in memory because the
        // whole list collection is fetched in one round trip.
        await ctx.EnsureClientAppIdentityAsync(ct);
        var web = ctx.Web;
        ctx.Load(web, w => w.Lists.Include(
            l => l.Title,
            l => l.BaseTemplate,
            l => l.Hidden));
        await ctx.ExecuteQueryAsync();

        // Template 101 is the document library template. Sorting ignores case so "archive" and
        // "Archive" sit together in the picker.
        return web.Lists
            .Where(l => l.BaseTemplate == 101 && !l.Hidden)
            .Select(l => l.Title)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Run the cleanup on a single site. Enumerates libraries + supported files + versions,
    /// computes the delete list per retention rules, executes the deletes, and returns one
    /// VersionCleanupResult per supported file. Cancellation is propagated via OperationCanceledException.
    /// </summary>
    public async Task<IReadOnlyList<VersionCleanupResult>> DeleteOldVersionsAsync(
        ClientContext ctx,
        VersionCleanupOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken ct)
    {
        await ctx.EnsureClientAppIdentityAsync(ct);

        var siteUrl = ctx.Web.Url;
        _logger.LogInformation(
            "VersionCleanup starting on {SiteUrl} (keepLast={Keep}, keepFirst={KeepFirst})",
            siteUrl,
            options.KeepLast,
            options.KeepFirst);

        // Enumerate document libraries (BaseTemplate=101, not hidden, optional Include filter)
        var web = ctx.Web;
        // ServerRelativeUrl is loaded in the same round trip as the lists so no extra query is
        // needed before the per-library loop.
        ctx.Load(web, w => w.ServerRelativeUrl, w => w.Lists.Include(
            l => l.Title,
            l => l.BaseTemplate,
            l => l.Hidden));
        await ctx.ExecuteQueryAsync();
        ct.ThrowIfCancellationRequested();

        // A null or empty Include list means every visible document library is processed; a
        // non-empty one matches titles ignoring case, and titles not found on the site are simply
        // never selected.
        var titleFilter = options.LibraryTitles is { Count: > 0 } filter
            ? new HashSet<string>(filter, StringComparer.OrdinalIgnoreCase)
            : null;

        var libraries = web.Lists
            .Where(l => l.BaseTemplate == 101 && !l.Hidden)
            .Where(l => titleFilter == null || titleFilter.Contains(l.Title))
            .ToList();

        _logger.LogInformation(
            "VersionCleanup found {Count} document libraries on {SiteUrl}",
            libraries.Count,
            siteUrl);

        var libraryResults = new List<VersionCleanupResult>(libraries.Count);
        // The trailing slash is trimmed so a root web "/" becomes an empty string and later
        // concatenation never yields a double slash.
        var webServerRelativeUrl = web.ServerRelativeUrl.TrimEnd('/');

        foreach (var library in libraries)
        {
            // Checked between libraries so a cancel stops before the next library's enumeration;
            // deletes already executed for earlier libraries stay done.
            ct.ThrowIfCancellationRequested();

            var libraryResult = await TrimFileVersionsAsync(
                ctx,
                siteUrl,
                library.Title,
                webServerRelativeUrl,
                options,
                progress,
                ct);

            libraryResults.AddRange(libraryResult);
        }

        // The final report uses the deleted total as both current and maximum so a progress bar
        // ends at 100%; with nothing deleted both values are 0.
        var totalDeleted = libraryResults.Sum(r => r.VersionsDeleted);
        progress?.Report(new OperationProgress(totalDeleted, totalDeleted, $"Cleanup complete: {totalDeleted} version(s) deleted"));

        _logger.LogInformation(
            "VersionCleanup complete on {SiteUrl}: {Libs} libraries, {Deleted} versions deleted",
            siteUrl,
            libraries.Count,
            totalDeleted);

        return libraryResults;
    }

    /// <summary>
    /// Enumerate one library's files, compute the retention delete list, and execute the
    /// deletes. Called by DeleteOldVersionsAsync once per library; returns one result per file.
    /// </summary>
    private async Task<List<VersionCleanupResult>> TrimFileVersionsAsync(
        ClientContext ctx,
        string siteUrl,
        string libraryTitle,
        string webServerRelativeUrl,
        VersionCleanupOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken ct)
    {
        var filesEnumerated = 0;
        var filesSkippedUnsupported = 0;
        var versionsConsidered = 0;

        // GetByTitle only builds a lazy reference; no round trip happens until the items query
        // executes.
        var library = ctx.Web.Lists.GetByTitle(libraryTitle);

        // Enumerate items in pages of 200 to stay under 5000-item threshold.
        var toDelete = new List<(Microsoft.SharePoint.Client.File File, FileVersion Version, string Name)>();
        var fileResults = new List<VersionCleanupResult>();
        // Null position asks for the first page; each later page resumes from the position the
        // server returned.
        var position = (ListItemCollectionPosition?)null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var camlQuery = new CamlQuery
            {
                ListItemCollectionPosition = position,
                ViewXml =
                    "<View Scope='RecursiveAll'>" +
                    "<Query><OrderBy><FieldRef Name='ID' Ascending='TRUE' /></OrderBy></Query>" +
                    "<ViewFields><FieldRef Name='FileLeafRef' /><FieldRef Name='File_x0020_Size' /></ViewFields>" +
                    "<RowLimit>200</RowLimit>" +
                    "</View>"
            };

            // RecursiveAll includes items in subfolders. Ordering by ID with a 200 row limit lets
            // the position token page through large libraries without hitting the list view
            // threshold.
            var items = library.GetItems(camlQuery);
            // The position is loaded separately so paging still works when the Include projection
            // below omits it.
            ctx.Load(items, collection => collection.ListItemCollectionPosition);
            ctx.Load(items, collection => collection.Include(
                item => item.FileSystemObjectType,
                item => item.File,
                item => item.File.Name,
                item => item.File.ServerRelativeUrl,
                item => item.File.MajorVersion));

            await ctx.ExecuteQueryAsync();
            ct.ThrowIfCancellationRequested();

            foreach (var item in items)
            {
                // Folder rows carry no file to read.
                if (item.FileSystemObjectType == FileSystemObjectType.Folder)
                    continue;
                // Per-item isolation: a single bad item must not abort the whole library.
                var file = item.File;
                var name = file.Name;
                try
                {
                    // Skip unsupported file types
                    if (!VersionCleanupSelectionRules.IsSupportedFileType(name))
                    {
                        // Skipped files get no result row; they are only counted for the log.
                        filesSkippedUnsupported++;
                        continue;
                    }

                    // One extra round trip per eligible file; versions are not part of the page
                    // query, so large libraries cost one request per file here.
                    file.EnsureProperties(f => f.Versions.Include(
                        v => v.ID,
                        v => v.VersionLabel,
                        v => v.Created,
                        v => v.Size));
                    await ctx.ExecuteQueryAsync();

                    // Newest first, so the selection rules can treat list position as recency.
                    var versions = file.Versions.OrderByDescending(v => v.Created).ToList();
                    versionsConsidered += versions.Count;

                    var toDeleteForFile = VersionCleanupSelectionRules.SelectForDeletion(versions, options).ToList();
                    foreach (var version in toDeleteForFile)
                    {
                        toDelete.Add((file, version, name));
                    }

                    // Counts cover the version history (the current version is not part of it).
                    fileResults.Add(new VersionCleanupResult
                    {
                        SiteUrl = siteUrl,
                        Library = libraryTitle,
                        FileServerRelativeUrl = file.ServerRelativeUrl,
                        FileName = name,
                        VersionsBefore = versions.Count,
                        VersionsDeleted = toDeleteForFile.Count,
                        VersionsRemaining = versions.Count - toDeleteForFile.Count,
                        BytesFreed = toDeleteForFile.Sum(v => v.Size),
                    });
                }
                catch (Exception exception)
                {
                    // A failure here drops only this file's versions from the delete list and
                    // reports it on the file's row; versions already queued from other files are
                    // still deleted.
                    fileResults.Add(new VersionCleanupResult
                    {
                        SiteUrl = siteUrl,
                        Library = libraryTitle,
                        FileName = name,
                        Error = exception.Message,
                    });
                    _logger.LogWarning(
                        exception,
                        "VersionCleanup skipping malformed item in {Library} ({Site}): {Name}",
                        libraryTitle,
                        siteUrl,
                        name);
                }
            }

            // Counts every item in the page, including skipped and failed ones, so enumerated is
            // at least skipped plus processed.
            filesEnumerated += items.Count;
            progress?.Report(new OperationProgress(
                filesEnumerated,
                Math.Max(filesEnumerated, toDelete.Count),
                $"Scanning {libraryTitle}…"));

            // A null position means the last page has been read.
            if (items.ListItemCollectionPosition is null)
            {
                break;
            }

            position = items.ListItemCollectionPosition;
        }

        // Execute deletes in a single batch. DeleteByID batches until ExecuteQueryAsync.
        foreach (var (file, version, _) in toDelete)
        {
            // DeleteByID only queues the request; nothing is removed until ExecuteQueryAsync runs.
            file.Versions.DeleteByID(version.ID);
        }

        if (toDelete.Count > 0)
        {
            // Last chance to cancel: once the batch executes, every queued delete for this library
            // is sent together, and a server failure fails the whole library call.
            ct.ThrowIfCancellationRequested();
            await ctx.ExecuteQueryAsync();
        }

        _logger.LogInformation(
            "VersionCleanup {Site}/{Library}: enumerated={Enum}, considered={Cons}, deleted={Del}, skippedUnsupported={Skip}",
            siteUrl,
            libraryTitle,
            filesEnumerated,
            versionsConsidered,
            toDelete.Count,
            filesSkippedUnsupported);

        // The rows are returned only once the delete batch has run, so VersionsDeleted counts
        // deletes the server accepted.
        return fileResults;
    }
}
