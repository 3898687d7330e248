/*
 * Builds a flat list of storage rows for a SharePoint web and, optionally, its subwebs: one row
 * per document library, per list attachments folder and per recycle bin item, each filled from
 * SharePoint folder storage metrics. CollectStorageAsync starts CollectForWebAsync, which appends
 * to one shared result list. For each library it can attach a folder tree from
 * CollectSubfoldersAsync and LoadFolderNodeAsync. Where metrics report files but zero bytes,
 * BackfillLibFromFilesAsync and BackfillZeroNodesAsync recount sizes by paging list items. Without
 * PerLibrary, each web's rows are replaced by one summed row. Separately,
 * CollectFileTypeMetricsAsync totals file sizes by extension, and GetSiteUsageStorageBytesAsync
 * reads the site collection's usage figure.
 */
using System.Globalization;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Holds no state beyond a constant; every method takes its ClientContext, so one instance can scan
/// different sites.
/// </summary>
public class StorageService : IStorageService
{
    /// <summary>
    /// Compared with List.BaseTemplate in ClassifyLibrary, alongside a title match, to pick out the
    /// preservation hold library.
    /// </summary>
    private const int PreservationHoldTemplate = 851;

    /// <summary>
    /// Rows come out in web order: the root web's rows first, then each subweb depth-first, because
    /// the recursion appends to the same list.
    /// </summary>
    public async Task<IReadOnlyList<StorageNode>> CollectStorageAsync(
        ClientContext ctx,
        StorageScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var result = new List<StorageNode>();
        // Starts at the context's own web with isSubsite false, so a folded row for the root web
        // gets Kind Library.
        await CollectForWebAsync(ctx, ctx.Web, options, result, progress, ct);
        return result;
    }

    /// <summary>
    /// Appends this web's rows to result, then recurses; isSubsite only changes the Kind of the
    /// folded per-web row.
    /// </summary>
    private async Task CollectForWebAsync(
        ClientContext ctx,
        Web web,
        StorageScanOptions options,
        List<StorageNode> result,
        IProgress<OperationProgress> progress,
        CancellationToken ct,
        bool isSubsite = false)
    {
        ct.ThrowIfCancellationRequested();

        // The title is fetched first because every node created for this web carries it as
        // SiteTitle.
        ctx.Load(web, w => w.Title);
        await ctx.ExecuteQueryRetryAsync(progress, ct);
        var siteTitle = web.Title;
        var libs = SharePointPaginationHelper.GetListsAsync(ctx, web, ct);
        // This web's own nodes start here; without PerLibrary they are folded into one site row.
        var firstIndex = result.Count;

        await foreach (var lib in libs)
        {
            ct.ThrowIfCancellationRequested();
            // Non-library lists can contribute only an attachments node, never a library row of
            // their own.
            if (lib.BaseType != BaseType.DocumentLibrary)
            {
                // Attachments of list items appear as a virtual node of their list.
                if (options.IncludeListAttachments
                    && await TryLoadAttachmentsNodeAsync(ctx, lib, siteTitle, progress, ct) is { } attachments)
                    result.Add(attachments);
                continue;
            }

            var kind = ClassifyLibrary(lib);
            // Hidden libraries and the preservation hold library are reported when their toggle
            // is on.
            if (kind == StorageNodeKind.Library
                || (kind == StorageNodeKind.HiddenLibrary && options.IncludeHiddenLibraries)
                || (kind == StorageNodeKind.PreservationHold && options.IncludePreservationHold))
            {
                var libNode = new StorageNode
                {
                    Name = lib.Title,
                    Url = new Uri(ctx.Url).GetLeftPart(UriPartial.Authority) + lib.RootFolder.ServerRelativeUrl,
                    SiteTitle = siteTitle,
                    Library = lib.Title,
                    Kind = kind,
                    IndentLevel = 0,
                    Children = new List<StorageNode>()
                };

                // Populate library-level metrics.
                ctx.Load(lib, l => l.RootFolder);
                // StorageMetrics and TimeLastModified come back in a single round trip.
                ctx.Load(lib.RootFolder, f => f.StorageMetrics, f => f.TimeLastModified);
                await ctx.ExecuteQueryRetryAsync(progress, ct);

                libNode.TotalSizeBytes = lib.RootFolder.StorageMetrics.TotalSize;
                libNode.FileStreamSizeBytes = lib.RootFolder.StorageMetrics.TotalFileStreamSize;
                libNode.TotalFileCount = lib.RootFolder.StorageMetrics.TotalFileCount;
                // The metrics date is preferred, then the folder's own TimeLastModified; when both
                // equal DateTime.MinValue, meaning no date was returned, LastModified is null.
                libNode.LastModified = lib.RootFolder.StorageMetrics.LastModified > DateTime.MinValue
                    ? lib.RootFolder.StorageMetrics.LastModified
                    : (lib.RootFolder.TimeLastModified > DateTime.MinValue ? lib.RootFolder.TimeLastModified : null);

                // Load subfolders recursively if requested.
                if (options.FolderDepth > 0 && libNode.TotalFileCount > 0)
                {
                    // Top-level subfolders start at depth 1; a FolderDepth below 1 yields no
                    // children.
                    await CollectSubfoldersAsync(
                        ctx, lib, lib.RootFolder.ServerRelativeUrl, libNode,
                        currentDepth: 1, maxDepth: options.FolderDepth,
                        siteTitle: siteTitle, library: lib.Title,
                        kind: kind,
                        progress: progress, ct: ct);
                }

                // Fallback: if totals are zero but files exist, sum the file sizes item by item.
                if ((libNode.TotalSizeBytes == 0 || libNode.FileStreamSizeBytes == 0)
                    && libNode.TotalFileCount > 0)
                {
                    // Runs after the folder tree is built, so files can be routed into those
                    // folder nodes; it resets and recounts the whole tree, replacing the metric
                    // values.
                    await BackfillLibFromFilesAsync(ctx, lib, libNode, progress, ct);
                }

                // The library row is added only once its metrics, children and any backfill are
                // final.
                result.Add(libNode);
            }
        }

        if (options.IncludeRecycleBin)
        {
            // Only the nodes are kept here; the per-extension tally from the recycle bin is
            // discarded.
            var (recycleNodes, _) = await LoadRecycleBinNodesAsync(ctx, web, siteTitle, progress, ct);
            result.AddRange(recycleNodes);
        }

        if (options.FolderDepth > 0)
        {
            // Only rows added for this web are passed, so rows from earlier webs are not queried
            // again; the method also descends into each row's children.
            await BackfillZeroNodesAsync(ctx, result.Skip(firstIndex).ToList(), progress, ct);
        }

        if (!options.PerLibrary)
        {
            // One row for the whole web, holding the totals of its libraries, lists and recycle bin.
            var own = result.Skip(firstIndex).ToList();
            // Example: with firstIndex 3 and four own rows, result is cut back to three entries
            // and one summed row lands at index 3. Only top-level rows are summed, since library
            // totals already include their folders. With no own rows, Sum gives 0 and Max gives
            // null.
            result.RemoveRange(firstIndex, own.Count);
            result.Add(new StorageNode
            {
                Name = siteTitle,
                Url = ctx.Url,
                SiteTitle = siteTitle,
                Kind = isSubsite ? StorageNodeKind.Subsite : StorageNodeKind.Library,
                TotalSizeBytes = own.Sum(n => n.TotalSizeBytes),
                FileStreamSizeBytes = own.Sum(n => n.FileStreamSizeBytes),
                TotalFileCount = own.Sum(n => n.TotalFileCount),
                LastModified = own.Max(n => n.LastModified),
            });
        }

        // Recurse into subwebs.
        if (options.IncludeSubsites)
        {
            // Subwebs are loaded only after this web's rows are written, so a subsite's rows
            // follow its parent's.
            ctx.Load(web, w => w.Webs);
            await ctx.ExecuteQueryRetryAsync(progress, ct);

            foreach (var subweb in web.Webs)
            {
                ctx.Load(subweb, sw => sw.Url, sw => sw.Title, sw => sw.ServerRelativeUrl);
                await ctx.ExecuteQueryRetryAsync(progress, ct);

                // The clone points ctx.Url and ctx.Web at the subweb, which the URL building,
                // recycle bin and folder lookups rely on; it is disposed once the recursion for
                // that subweb returns.
                using var subCtx = ctx.Clone(subweb.Url);
                await CollectForWebAsync(subCtx, subCtx.Web, options, result, progress, ct, isSubsite: true);
            }
        }
    }

    /// <summary>
    /// The preservation hold test runs before the Hidden test, so a hidden preservation hold
    /// library is classed as PreservationHold and follows the IncludePreservationHold toggle, not
    /// IncludeHiddenLibraries.
    /// </summary>
    private static StorageNodeKind ClassifyLibrary(List lib)
    {
        if (lib.BaseTemplate == PreservationHoldTemplate ||
            string.Equals(lib.Title, "Preservation Hold Library", StringComparison.OrdinalIgnoreCase))
        {
            return StorageNodeKind.PreservationHold;
        }

        if (lib.Hidden)
        {
            return StorageNodeKind.HiddenLibrary;
        }

        return StorageNodeKind.Library;
    }

    /// <summary>
    /// Returns null when the folder does not exist, holds no files, or any step throws; callers add
    /// a node only for a non-null result.
    /// </summary>
    private static async Task<StorageNode?> TryLoadAttachmentsNodeAsync(
        ClientContext ctx,
        List list,
        string siteTitle,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // A list keeps its items' attachments in a folder named "Attachments" under the list
        // root. A list without one returns null.
        var attachmentsUrl = list.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/Attachments";

        try
        {
            // The folder is requested by path and Exists is loaded with the metrics, so a missing
            // folder is detected in the same round trip.
            var folder = ctx.Web.GetFolderByServerRelativeUrl(attachmentsUrl);
            ctx.Load(folder, f => f.Exists, f => f.StorageMetrics, f => f.TimeLastModified, f => f.ServerRelativeUrl);
            await ctx.ExecuteQueryRetryAsync(progress, ct);

            if (!folder.Exists)
                return null;

            var totalSize = folder.StorageMetrics.TotalSize;
            var streamSize = folder.StorageMetrics.TotalFileStreamSize;
            var fileCount = folder.StorageMetrics.TotalFileCount;

            // An existing but empty attachments folder yields no row.
            if (fileCount == 0)
                return null;

            return new StorageNode
            {
                Name = $"[Attachments] {list.Title}",
                Url = new Uri(ctx.Url).GetLeftPart(UriPartial.Authority) + attachmentsUrl,
                SiteTitle = siteTitle,
                Library = list.Title,
                Kind = StorageNodeKind.ListAttachments,
                TotalSizeBytes = totalSize,
                FileStreamSizeBytes = streamSize,
                TotalFileCount = fileCount,
                LastModified = folder.StorageMetrics.LastModified > DateTime.MinValue
                    ? folder.StorageMetrics.LastModified
                    : (folder.TimeLastModified > DateTime.MinValue ? folder.TimeLastModified : null),
                IndentLevel = 0,
                Children = new List<StorageNode>()
            };
        }
        catch
        {
            // Attachments folder doesn't exist or is inaccessible.
            return null;
        }
    }

    /// <summary>
    /// Produces one node per item in the recycle bin of ctx.Web and, for file items, a
    /// case-insensitive tally of size and count per extension.
    /// </summary>
    private static async Task<(List<StorageNode> Nodes, Dictionary<string, (long Size, int Count)> FileTypes)> LoadRecycleBinNodesAsync(
        ClientContext ctx,
        Web web,
        string siteTitle,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var nodes = new List<StorageNode>();
        var fileTypes = new Dictionary<string, (long Size, int Count)>(StringComparer.OrdinalIgnoreCase);

        ct.ThrowIfCancellationRequested();

        var items = ctx.Web.RecycleBin;
        // Include limits the load to the six properties read below.
        ctx.Load(items, ri => ri.Include(
            i => i.ItemType,
            i => i.Title,
            i => i.Size,
            i => i.DirName,
            i => i.LeafName,
            i => i.DeletedDate));
        await ctx.ExecuteQueryRetryAsync(progress, ct);

        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();

            // LeafName is preferred as the display name, falling back to Title; an item with
            // neither is skipped.
            var name = string.IsNullOrEmpty(item.LeafName) ? item.Title : item.LeafName;
            if (string.IsNullOrEmpty(name))
                continue;

            nodes.Add(new StorageNode
            {
                Name = name,
                Url = new Uri(ctx.Url).GetLeftPart(UriPartial.Authority) + "/" + (item.DirName?.TrimStart('/') ?? string.Empty) + "/" + (item.LeafName ?? string.Empty),
                SiteTitle = siteTitle,
                Library = "[Recycle Bin]",
                Kind = StorageNodeKind.RecycleBin,
                TotalSizeBytes = item.Size,
                FileStreamSizeBytes = item.Size,
                TotalFileCount = item.ItemType == RecycleBinItemType.File ? 1 : 0,
                LastModified = item.DeletedDate,
                IndentLevel = 0,
                Children = new List<StorageNode>()
            });

            if (item.ItemType == RecycleBinItemType.File && !string.IsNullOrEmpty(item.LeafName))
            {
                // Extensions are lowercased and keyed case-insensitively; a name with no extension
                // falls under "(no extension)".
                var ext = Path.GetExtension(item.LeafName).ToLowerInvariant();
                if (string.IsNullOrEmpty(ext))
                    ext = "(no extension)";

                // Example: two ".pdf" files of 100 and 50 bytes give (150, 2).
                if (fileTypes.TryGetValue(ext, out var existing))
                    fileTypes[ext] = (existing.Size + item.Size, existing.Count + 1);
                else
                    fileTypes[ext] = (item.Size, 1);
            }
        }

        return (nodes, fileTypes);
    }

    /// <summary>
    /// Covers only the lists of ctx.Web, not its subwebs, and within it only visible document
    /// libraries that report items; the result is sorted by total bytes, largest first.
    /// </summary>
    public async Task<IReadOnlyList<FileTypeMetric>> CollectFileTypeMetricsAsync(
        ClientContext ctx,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        const int PageSize = 1000;
        // Each comma-separated name here becomes a FieldRef in the query's ViewFields.
        const string Fields = "FSObjType,FileLeafRef,File_x0020_Size";

        var metrics = new Dictionary<string, (long Size, int Count)>(StringComparer.OrdinalIgnoreCase);

        var lists = new List<List>();
        var listsQuery = ctx.Web.Lists;
        // Only the three properties needed by the filter below are loaded for each list.
        ctx.Load(listsQuery, ls => ls.Include(l => l.BaseType, l => l.Hidden, l => l.ItemCount));
        await ctx.ExecuteQueryRetryAsync(progress, ct);

        foreach (var l in listsQuery)
        {
            if (l.BaseType == BaseType.DocumentLibrary && !l.Hidden && l.ItemCount > 0)
                lists.Add(l);
        }

        foreach (var lib in lists)
        {
            ct.ThrowIfCancellationRequested();

            // RecursiveAll walks every folder level, the Where clause on FSObjType 0 keeps files
            // only, and the paged RowLimit returns up to 1000 rows per request.
            var query = new CamlQuery
            {
                ViewXml = "<View Scope=\"RecursiveAll\"><RowLimit Paged=\"TRUE\">" + PageSize + "</RowLimit>" +
                          "<Query><Where><Eq><FieldRef Name=\"FSObjType\"/><Value Type=\"Integer\">0</Value></Eq></Where></Query>" +
                          "<ViewFields>" + string.Concat(Fields.Split(',').Select(f => "<FieldRef Name=\"" + f + "\"/>")) + "</ViewFields></View>"
            };

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var page = lib.GetItems(query);
                // ListItemCollectionPosition is loaded with the page so the next request can
                // continue from where this one ended.
                ctx.Load(page, p => p.ListItemCollectionPosition,
                               p => p.Include(i => i["FSObjType"], i => i["FileLeafRef"], i => i["File_x0020_Size"]));
                await ctx.ExecuteQueryRetryAsync(progress, ct);

                foreach (var li in page)
                {
                    var fileName = li["FileLeafRef"]?.ToString() ?? string.Empty;
                    var rawSize = li["File_x0020_Size"];
                    if (string.IsNullOrEmpty(fileName))
                        continue;
                    // Sizes are parsed with the invariant culture; an item with a missing or
                    // non-numeric size is left out of both the byte total and the count.
                    if (rawSize == null || !long.TryParse(rawSize.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fileSize))
                        continue;

                    var ext = System.IO.Path.GetExtension(fileName).ToLowerInvariant();
                    if (string.IsNullOrEmpty(ext))
                        ext = "(no extension)";

                    if (metrics.TryGetValue(ext, out var existing))
                        metrics[ext] = (existing.Size + fileSize, existing.Count + 1);
                    else
                        metrics[ext] = (fileSize, 1);
                }

                // A null position marks the last page; otherwise the same query object is reused
                // with the new position.
                if (page.ListItemCollectionPosition == null)
                    break;

                query.ListItemCollectionPosition = page.ListItemCollectionPosition;
            }
        }

        return metrics
            .Select(kvp => new FileTypeMetric(kvp.Key, kvp.Value.Size, kvp.Value.Count))
            .OrderByDescending(m => m.TotalSizeBytes)
            .ToList();
    }

    /// <summary>
    /// Recounts a library from its file items: counts are zeroed across the tree, each file adds to
    /// the deepest folder node that matches its path, and totals are then rolled up to the parents.
    /// </summary>
    private static async Task BackfillLibFromFilesAsync(
        ClientContext ctx,
        List lib,
        StorageNode libNode,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        const int PageSize = 1000;
        const string Fields = "FSObjType,FileLeafRef,File_x0020_Size,FileDirRef";

        var query = new CamlQuery
        {
            ViewXml = "<View Scope=\"RecursiveAll\"><RowLimit Paged=\"TRUE\">" + PageSize + "</RowLimit>" +
                      "<Query><Where><Eq><FieldRef Name=\"FSObjType\"/><Value Type=\"Integer\">0</Value></Eq></Where></Query>" +
                      "<ViewFields>" + string.Concat(Fields.Split(',').Select(f => "<FieldRef Name=\"" + f + "\"/>")) + "</ViewFields></View>",
        };

        var lookup = new Dictionary<string, StorageNode>(StringComparer.OrdinalIgnoreCase);
        // Keys are full server-relative folder paths without a trailing slash, matching the
        // FileDirRef values of files.
        BuildFolderLookup(libNode, lib.RootFolder.ServerRelativeUrl.TrimEnd('/'), lookup);
        // The files are counted afresh, so the rollup below does not add them to what the storage
        // metrics already reported.
        ResetNodeCounts(libNode);

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var page = lib.GetItems(query);
            ctx.Load(page, p => p.ListItemCollectionPosition,
                           p => p.Include(i => i["FSObjType"], i => i["FileLeafRef"], i => i["File_x0020_Size"], i => i["FileDirRef"]));
            await ctx.ExecuteQueryRetryAsync(progress, ct);

            foreach (var li in page)
            {
                var dirRef = li["FileDirRef"]?.ToString() ?? string.Empty;
                var rawSize = li["File_x0020_Size"];
                var fileName = li["FileLeafRef"]?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(fileName) || rawSize == null)
                    continue;
                if (!long.TryParse(rawSize.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fileSize))
                    continue;

                // A file in a folder that is not in the tree, such as one deeper than FolderDepth
                // or inside a skipped system folder, is credited to its nearest listed ancestor,
                // or to the library node.
                var target = FindDeepestFolder(dirRef, lookup) ?? libNode;
                target.FileStreamSizeBytes += fileSize;
                target.TotalFileCount += 1;
                // After the reset both sizes start at zero, so TotalSizeBytes simply follows
                // FileStreamSizeBytes here.
                target.TotalSizeBytes = Math.Max(target.TotalSizeBytes, target.FileStreamSizeBytes);
            }

            if (page.ListItemCollectionPosition == null)
                break;

            query.ListItemCollectionPosition = page.ListItemCollectionPosition;
        }

        // At this point each node holds only its own direct files; the rollup adds every
        // descendant's totals into its ancestors.
        RollupFolderTotals(libNode);
    }

    /// <summary>
    /// Children are rolled up before being added, so each level is counted once. Example: library
    /// 10 bytes direct, folder A 5, A/B 2 gives B 2, A 7, library 17. Running it twice on the same
    /// tree would count descendants again.
    /// </summary>
    private static void RollupFolderTotals(StorageNode node)
    {
        foreach (var child in node.Children)
        {
            RollupFolderTotals(child);
            node.TotalSizeBytes += child.TotalSizeBytes;
            node.FileStreamSizeBytes += child.FileStreamSizeBytes;
            node.TotalFileCount += child.TotalFileCount;
        }
    }

    /// <summary>
    /// A node whose storage metrics report files but no bytes takes its sizes from its files,
    /// summed item by item; its children are checked the same way. Other nodes keep their values.
    /// </summary>
    public async Task BackfillZeroNodesAsync(
        ClientContext ctx,
        IReadOnlyList<StorageNode> nodes,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        foreach (var node in nodes)
        {
            ct.ThrowIfCancellationRequested();
            if (node.TotalFileCount > 0 && node.TotalSizeBytes == 0
                && node.Kind is not (StorageNodeKind.ListAttachments or StorageNodeKind.RecycleBin))
            {
                // The list is found by the node's Library title, and the folder path comes from
                // the node's URL, unescaped, e.g. "/sites/a/My%20Docs" becomes "/sites/a/My Docs".
                var list = ctx.Web.Lists.GetByTitle(node.Library);
                var folderUrl = Uri.UnescapeDataString(new Uri(node.Url).AbsolutePath);
                long bytes = 0;
                await foreach (var item in SharePointPaginationHelper.GetItemsInFolderAsync(ctx, list, folderUrl, recursive: true, ct: ct))
                {
                    // FSObjType "0" marks a file; items with an unparsable size add nothing. Only
                    // sizes are replaced, the file count stays as reported.
                    if (item["FSObjType"]?.ToString() == "0"
                        && long.TryParse(item["File_x0020_Size"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var size))
                        bytes += size;
                }
                node.FileStreamSizeBytes = bytes;
                node.TotalSizeBytes = bytes;
            }
            // Children are checked whether or not the parent was updated.
            await BackfillZeroNodesAsync(ctx, node.Children, progress, ct);
        }
    }

    /// <summary>
    /// Any failure, including a failed load, returns 0, so callers cannot tell zero usage from an
    /// error.
    /// </summary>
    public async Task<long> GetSiteUsageStorageBytesAsync(
        ClientContext ctx,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        try
        {
            ctx.Load(ctx.Site, s => s.Usage);
            await ctx.ExecuteQueryRetryAsync(progress, ct);
            return ctx.Site.Usage.Storage;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Clears sizes and counts on the node and its whole subtree, so the per-file pass in
    /// BackfillLibFromFilesAsync starts from zero.
    /// </summary>
    private static void ResetNodeCounts(StorageNode node)
    {
        node.TotalSizeBytes = 0;
        node.FileStreamSizeBytes = 0;
        node.TotalFileCount = 0;
        foreach (var child in node.Children)
            ResetNodeCounts(child);
    }

    private static void BuildFolderLookup(
        StorageNode node,
        string parentPath,
        Dictionary<string, StorageNode> lookup)
    {
        // The library node (indent 0) keys the lookup under parentPath (its root folder's
        // server-relative URL) unchanged, while deeper nodes append "/" plus their name, so keys
        // match the FileDirRef of the files they hold.
        var path = node.IndentLevel == 0 ? parentPath : parentPath + "/" + node.Name;
        // A repeated path overwrites the earlier entry, so the node visited last wins. Example:
        // root "/sites/a/Docs" with child "Reports" gives keys "/sites/a/Docs" and
        // "/sites/a/Docs/Reports".
        lookup[path] = node;
        foreach (var child in node.Children)
            BuildFolderLookup(child, path, lookup);
    }

    /// <summary>
    /// Trims the last path segment until a key matches. Example: "/sites/a/Docs/Reports/Old/Q1" is
    /// not found, then "/sites/a/Docs/Reports/Old", then "/sites/a/Docs/Reports" matches. Stops
    /// once only a leading segment remains, and returns null for an empty path or no match.
    /// </summary>
    private static StorageNode? FindDeepestFolder(string fileDirRef, Dictionary<string, StorageNode> lookup)
    {
        var path = fileDirRef.TrimEnd('/');
        while (!string.IsNullOrEmpty(path))
        {
            if (lookup.TryGetValue(path, out var node))
                return node;

            var lastSlash = path.LastIndexOf('/');
            if (lastSlash <= 0)
                break;

            path = path[..lastSlash];
        }

        return null;
    }

    /// <summary>
    /// One round trip per folder; the node's name and URL come from the parameters, while sizes,
    /// count and date come from the folder's storage metrics.
    /// </summary>
    private static async Task<StorageNode> LoadFolderNodeAsync(
        ClientContext ctx,
        string serverRelativeUrl,
        string name,
        string siteTitle,
        string library,
        int indentLevel,
        StorageNodeKind kind,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var folder = ctx.Web.GetFolderByServerRelativeUrl(serverRelativeUrl);
        ctx.Load(folder, f => f.StorageMetrics, f => f.TimeLastModified, f => f.ServerRelativeUrl, f => f.Name);
        await ctx.ExecuteQueryRetryAsync(progress, ct);

        var totalSize = folder.StorageMetrics.TotalSize;
        var streamSize = folder.StorageMetrics.TotalFileStreamSize;
        var fileCount = folder.StorageMetrics.TotalFileCount;

        return new StorageNode
        {
            Name = name,
            Url = new Uri(ctx.Url).GetLeftPart(UriPartial.Authority) + serverRelativeUrl,
            SiteTitle = siteTitle,
            Library = library,
            Kind = kind,
            TotalSizeBytes = totalSize,
            FileStreamSizeBytes = streamSize,
            TotalFileCount = fileCount,
            LastModified = folder.StorageMetrics.LastModified > DateTime.MinValue
                ? folder.StorageMetrics.LastModified
                : (folder.TimeLastModified > DateTime.MinValue ? folder.TimeLastModified : null),
            IndentLevel = indentLevel,
            Children = new List<StorageNode>()
        };
    }

    /// <summary>
    /// Adds the subfolders of parentServerRelativeUrl to parentNode as children, down to maxDepth.
    /// currentDepth becomes each child's IndentLevel, so top-level folders have indent 1 and only
    /// the library node has indent 0, as BuildFolderLookup expects.
    /// </summary>
    private static async Task CollectSubfoldersAsync(
        ClientContext ctx,
        List list,
        string parentServerRelativeUrl,
        StorageNode parentNode,
        int currentDepth,
        int maxDepth,
        string siteTitle,
        string library,
        StorageNodeKind kind,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Depth guard: a call beyond maxDepth adds nothing, so the tree never goes deeper than
        // FolderDepth levels.
        if (currentDepth > maxDepth)
            return;

        ct.ThrowIfCancellationRequested();

        // Collect the subfolder list before recursing.
        var subfolders = new List<(string Name, string ServerRelativeUrl)>();
        // Only direct children are requested (recursive false), with just the three fields read
        // below.
        await foreach (var item in SharePointPaginationHelper.GetItemsInFolderAsync(
            ctx, list, parentServerRelativeUrl, recursive: false,
            viewFields: new[] { "FSObjType", "FileLeafRef", "FileRef" }, ct))
        {
            // FSObjType "1" marks a folder; files at this level are ignored here.
            if (item["FSObjType"]?.ToString() != "1")
                continue;

            var folderName = item["FileLeafRef"]?.ToString() ?? string.Empty;
            var folderPath = item["FileRef"]?.ToString() ?? string.Empty;

            // Skip system folders.
            if (string.IsNullOrEmpty(folderName) ||
                string.IsNullOrEmpty(folderPath) ||
                folderName.Equals("Forms", StringComparison.OrdinalIgnoreCase) ||
                folderName.StartsWith("_", StringComparison.Ordinal))
                continue;

            subfolders.Add((folderName, folderPath));
        }

        // Load each subfolder and recurse into it.
        foreach (var sub in subfolders)
        {
            ct.ThrowIfCancellationRequested();

            // A subfolder node is built from its own storage metrics, so its totals already
            // include any deeper folders that are not expanded.
            var childNode = await LoadFolderNodeAsync(
                ctx, sub.ServerRelativeUrl, sub.Name,
                siteTitle, library, currentDepth, kind,
                progress, ct);

            // Recurse into child if depth allows.
            if (currentDepth < maxDepth)
            {
                // Example with maxDepth 2: depth-1 folders are loaded and this call loads their
                // subfolders at depth 2, and no deeper call is made.
                await CollectSubfoldersAsync(
                    ctx, list, sub.ServerRelativeUrl, childNode,
                    currentDepth + 1, maxDepth,
                    siteTitle, library, kind,
                    progress, ct);
            }

            // The child is attached only after its own subtree is complete, in the order the
            // server returned the folders.
            parentNode.Children.Add(childNode);
        }
    }
}
