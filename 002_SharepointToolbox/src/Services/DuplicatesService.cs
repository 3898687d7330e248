/*
 * Finds groups of files or folders that look like duplicates across a SharePoint site and,
 * optionally, its subsites. ScanDuplicatesAsync collects items for the chosen mode, keys each with
 * MakeKey from its name plus whichever size, date and count attributes the options enable, and
 * keeps only keys shared by two or more items. In file mode, items come from paged keyword
 * searches, and each hit's URL is matched against the site and subsite URLs to attach a site
 * identity and library name.
 */
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Finds duplicate files or folders in a SharePoint site.
/// File mode reads the search crawl index.
/// </summary>
public partial class DuplicatesService : IDuplicatesService
{
    /// <summary>
    /// Page size and the highest start row requested; together they cap a file scan at 101 pages,
    /// at most 50,500 hits.
    /// </summary>
    private const int BatchSize = 500;
    private const int MaxStartRow = 50_000;

    public async Task<IReadOnlyList<DuplicateGroup>> ScanDuplicatesAsync(
        ClientContext ctx,
        DuplicateScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        List<DuplicateItem> allItems;

        if (options.Mode == "Folders")
        {
            allItems = await CollectFolderItemsAsync(ctx, options, progress, ct);
        }
        else
        {
            allItems = await CollectFileItemsAsync(ctx, options, progress, ct);
        }

        progress.Report(OperationProgress.Indeterminate(
            $"Grouping {allItems.Count:N0} items by duplicate key…"));

        // Only keys shared by at least two items form a group; the largest groups come first, with
        // ties ordered by display name.
        return allItems
            .GroupBy(item => MakeKey(item, options))
            .Where(g => g.Count() >= 2)
            .Select(g =>
            {
                var items = g.ToList();
                // The display name is the first item's name plus its distinct non-blank library
                // names sorted case-insensitively, e.g. "report.docx (Archive, Documents)"; with
                // no library names left, the bare name is used.
                var name = items[0].Name;
                var libraryNames = items
                    .Select(i => i.Library)
                    .Where(l => !string.IsNullOrEmpty(l))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var displayName = libraryNames.Count > 0
                    ? name + " (" + string.Join(", ", libraryNames) + ")"
                    : name;
                return new DuplicateGroup
                {
                    GroupKey = g.Key,
                    Name = displayName,
                    Items = items
                };
            })
            .OrderByDescending(g => g.Items.Count)
            .ThenBy(g => g.Name)
            .ToList();
    }

    private static async Task<List<DuplicateItem>> CollectFileItemsAsync(
        ClientContext ctx,
        DuplicateScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // The site first, then its subsites at every depth, parents before their children.
        var webs = new List<(string Url, string Title)> { await LoadSiteIdentityAsync(ctx, progress, ct) };
        // Subsite identities are appended in the order LoadSubsitesAsync returns them, which the
        // web lookup further down depends on.
        foreach (var subsite in await LoadSubsitesAsync(ctx, progress, ct))
            webs.Add(await LoadSiteIdentityAsync(subsite, progress, ct));

        // Search query limited to documents under the site, or under the chosen library when one is
        // given, since the index spans the tenant.
        var kql = $"ContentType:Document AND Path:\"{ctx.Url.TrimEnd('/')}/{options.Library?.TrimStart('/')}*\"";

        var allItems = new List<DuplicateItem>();
        int startRow = 0;

        do
        {
            ct.ThrowIfCancellationRequested();

            // TrimDuplicates is off so the search engine does not drop near-identical results,
            // which are exactly the copies this scan looks for.
            var kq = new KeywordQuery(ctx)
            {
                QueryText = kql,
                StartRow = startRow,
                RowLimit = BatchSize,
                TrimDuplicates = false
            };
            foreach (var prop in new[] { "Title", "Path", "FileExtension", "Created", "LastModifiedTime", "Size", "ParentLink" })
                kq.SelectProperties.Add(prop);

            var searchExec = new SearchExecutor(ctx);
            // ExecuteQuery only queues the search; result.Value is filled when
            // ExecuteQueryRetryAsync sends the request, so it must not be read before that await.
            var result = searchExec.ExecuteQuery(kq);
            await ctx.ExecuteQueryRetryAsync(progress, ct);

            var tableResult = result.Value
                .FirstOrDefault(t => t.TableType == "RelevantResults");

            // A missing or empty results table ends paging, so a site with fewer hits than the cap
            // stops at its first empty page.
            if (tableResult is null || tableResult.RowCount == 0)
                break;

            foreach (IDictionary<string, object> row in tableResult.ResultRows)
            {
                // Each row is copied into a string-keyed dictionary so GetStr can read fields by
                // name; a row that yields no dictionary is skipped.
                var r = row is not null
                    ? new Dictionary<string, object>(row)
                    : (row as System.Collections.IDictionary) is { } kv
                        ? kv.Keys.Cast<object>().ToDictionary(k => k.ToString()!, k => kv[k])
                        : null as Dictionary<string, object>;
                if (r is null) continue;
                var path = GetStr(r, "Path");

                // Skip _vti_history version archive paths
                if (path.Contains("/_vti_history/", StringComparison.OrdinalIgnoreCase)) continue;

                // The name is the last path segment, falling back to the indexed Title when the
                // path ends without one.
                var name = System.IO.Path.GetFileName(path);
                if (string.IsNullOrEmpty(name)) name = GetStr(r, "Title");
                // Only digits are kept before parsing, so "1,024" becomes 1024; an empty or
                // unparseable size becomes 0 rather than null and still counts in size matching.
                var sizeStr = Regex.Replace(GetStr(r, "Size"), @"[^0-9]", "");
                long? sizeBytes = long.TryParse(sizeStr, out var sz) ? sz : 0L;

                // Dates rejected by DateTime.TryParse under the current culture become null, and
                // MakeKey then leaves that date out of the key.
                var created = ParseDate(GetStr(r, "Created"));
                var modified = ParseDate(GetStr(r, "LastModifiedTime"));
                // The deepest web holding the file; a subsite's file counts only with IncludeSubsites.
                var webIndex = webs.FindLastIndex(w => path.StartsWith(w.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase));
                // Because parents precede children, the last match is the deepest web: with webs
                // [site, site/sub], a path under site/sub/ gets index 1 and is dropped unless
                // IncludeSubsites is set, while a path matching no web gets -1 and is credited to
                // the root site.
                if (webIndex > 0 && !options.IncludeSubsites) continue;
                var (siteUrl, siteTitle) = webs[Math.Max(webIndex, 0)];
                var library = ExtractLibraryFromPath(path, siteUrl);

                allItems.Add(new DuplicateItem
                {
                    Name = name,
                    Path = path,
                    Library = library,
                    SizeBytes = sizeBytes,
                    Created = created,
                    Modified = modified,
                    SiteUrl = siteUrl,
                    SiteTitle = siteTitle
                });
            }

            progress.Report(new OperationProgress(
                allItems.Count, MaxStartRow,
                $"Collected {allItems.Count:N0} files…",
                IsIndeterminate: false));

            startRow += BatchSize;
        }
        while (startRow <= MaxStartRow);

        return allItems;
    }

    internal static string MakeKey(DuplicateItem item, DuplicateScanOptions opts)
    {
        // The key is the lower-cased name followed by each enabled attribute that has a value,
        // joined with "|": "Report.docx" of 1024 bytes with MatchSize gives "report.docx|1024". An
        // item missing an enabled value gets a shorter key than items that have it.
        var parts = new List<string> { item.Name.ToLowerInvariant() };
        if (opts.MatchSize && item.SizeBytes.HasValue) parts.Add(item.SizeBytes.Value.ToString());
        // Dates are compared by calendar day only, so two different times on the same day match.
        if (opts.MatchCreated && item.Created.HasValue) parts.Add(item.Created.Value.Date.ToString("yyyy-MM-dd"));
        if (opts.MatchModified && item.Modified.HasValue) parts.Add(item.Modified.Value.Date.ToString("yyyy-MM-dd"));
        if (opts.MatchSubfolderCount && item.FolderCount.HasValue) parts.Add(item.FolderCount.Value.ToString());
        if (opts.MatchFileCount && item.FileCount.HasValue) parts.Add(item.FileCount.Value.ToString());
        return string.Join("|", parts);
    }

    private static string GetStr(IDictionary<string, object> r, string key)
        => r.TryGetValue(key, out var v) ? v?.ToString() ?? string.Empty : string.Empty;

    private static DateTime? ParseDate(string s)
        => DateTime.TryParse(s, out var d) ? d : null;

    private static async Task<(string SiteUrl, string SiteTitle)> LoadSiteIdentityAsync(
        ClientContext ctx,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        try
        {
            // A failed title load other than cancellation is swallowed, and the site is then
            // labelled from its URL.
            ctx.Load(ctx.Web, w => w.Title);
            await ctx.ExecuteQueryRetryAsync(progress, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Fall through: use URL fallback below
        }

        var siteUrl = ctx.Url ?? string.Empty;
        string siteTitle;
        try
        {
            // Reading Title is guarded because CSOM throws on a property that was never loaded,
            // which is the case when the load above failed.
            siteTitle = ctx.Web.Title;
        }
        catch (Exception)
        {
            siteTitle = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(siteTitle))
        {
            siteTitle = SharepointToolbox.Services.Export.ReportSplitHelper.DeriveSiteLabel(siteUrl, null);
        }

        return (siteUrl, siteTitle);
    }

    /// <summary>The subsites below the context's web at every depth, each through its own cloned context.</summary>
    private static async Task<List<ClientContext>> LoadSubsitesAsync(
        ClientContext ctx,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        ctx.Load(ctx.Web.Webs, ws => ws.Include(w => w.Url));
        await ctx.ExecuteQueryRetryAsync(progress, ct);

        var subsites = new List<ClientContext>();
        // Depth-first: each subsite is added before its own subsites, giving the
        // parent-before-child order that the file scan relies on; every web found costs one more
        // request to list its children.
        foreach (var web in ctx.Web.Webs)
        {
            var subsite = ctx.Clone(web.Url);
            subsites.Add(subsite);
            subsites.AddRange(await LoadSubsitesAsync(subsite, progress, ct));
        }
        return subsites;
    }

    private static string ExtractLibraryFromPath(string path, string siteUrl)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(siteUrl)) return string.Empty;

        // The library is the first path segment after the site URL: ".../sites/a/Shared
        // Documents/x/f.docx" under ".../sites/a" gives "Shared Documents". A path outside the
        // site is split from its own start, and a remainder with no slash is returned whole.
        var relative = path.StartsWith(siteUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            ? path[siteUrl.TrimEnd('/').Length..].TrimStart('/')
            : path;

        var slashIdx = relative.IndexOf('/');
        if (slashIdx <= 0) return relative;

        return relative[..slashIdx];
    }

}
