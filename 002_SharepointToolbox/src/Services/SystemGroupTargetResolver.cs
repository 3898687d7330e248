using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Serilog;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Resolves SID-derivable system-group identities to a user-openable URL.
/// </summary>
public class SystemGroupTargetResolver : ISystemGroupTargetResolver
{
    /// <summary>
    /// The key embeds the site URL, so the same GUID under different sites is cached separately.
    /// Comparison ignores case, which makes differently cased site URLs and GUID text share one
    /// entry. This dictionary has no locking, so one instance must not be resolved from
    /// concurrently.
    /// </summary>
    private readonly Dictionary<string, SystemGroupTarget?> _cache =
        new(System.StringComparer.OrdinalIgnoreCase);

    public async System.Threading.Tasks.Task<SystemGroupTarget?> ResolveAsync(
        ClientContext ctx,
        SystemGroupClassification classification,
        System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var cacheKey = BuildCacheKey(ctx.Url, classification);
        // A cached null is a valid hit, which is why TryGetValue is used rather than a null check
        // on the value.
        if (cacheKey != null && _cache.TryGetValue(cacheKey, out var cached))
            return cached;

        SystemGroupTarget? result = null;
        try
        {
            // The Kind decides which ID is dereferenced with "!.Value". A classification whose
            // matching ID is null throws here, and that exception is caught, logged and cached as
            // null below.
            result = classification.Kind switch
            {
                SystemGroupKind.LimitedAccessWeb =>
                    await ResolveWebAsync(ctx, classification.WebId!.Value, ct),
                SystemGroupKind.LimitedAccessList =>
                    await ResolveListAsync(ctx, classification.ListId!.Value, ct),
                SystemGroupKind.SharingLink =>
                    await ResolveItemAsync(ctx, classification.ItemUniqueId!.Value, classification.LinkType, ct),
                _ => null,
            };
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception ex)
        {
            Log.Debug("System group target resolution failed for {Kind} on {Site}: {Error}",
                      classification.Kind, ctx.Url, ex.Message);
        }

        // Failures are cached as null too, so a failing target is not queried again for this site.
        // Only keyless (unknown) kinds are retried on every call.
        if (cacheKey != null)
            _cache[cacheKey] = result;

        return result;
    }

    private static string? BuildCacheKey(string siteUrl, SystemGroupClassification c) => c.Kind switch
    {
        SystemGroupKind.LimitedAccessWeb => $"{siteUrl}|web|{c.WebId}",
        SystemGroupKind.LimitedAccessList => $"{siteUrl}|list|{c.ListId}",
        SystemGroupKind.SharingLink => $"{siteUrl}|item|{c.ItemUniqueId}",
        _ => null,
    };

    private static async System.Threading.Tasks.Task<SystemGroupTarget?> ResolveWebAsync(
        ClientContext ctx, System.Guid webId, System.Threading.CancellationToken ct)
    {
        var web = ctx.Site.OpenWebById(webId);
        ctx.Load(web, w => w.Title, w => w.Url);
        await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, ct: ct);
        return new SystemGroupTarget(SystemGroupKind.LimitedAccessWeb, web.Title, web.Url);
    }

    private static async System.Threading.Tasks.Task<SystemGroupTarget?> ResolveListAsync(
        ClientContext ctx, System.Guid listId, System.Threading.CancellationToken ct)
    {
        var list = ctx.Web.Lists.GetById(listId);
        ctx.Load(list, l => l.Title, l => l.DefaultViewUrl);
        await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, ct: ct);
        var url = BuildAbsoluteUrl(ctx.Url, list.DefaultViewUrl);
        return new SystemGroupTarget(SystemGroupKind.LimitedAccessList, list.Title, url);
    }

    /// <summary>
    /// Resolves a file or folder item by its unique ID (no index needed).
    /// If both lookups fail, falls back to searching the tenant index by
    /// UniqueId (see <see cref="TryResolveViaSearchAsync"/>); returns
    /// <c>null</c> if the item is genuinely unreachable (deleted, or outside
    /// the search index).
    /// </summary>
    private static async System.Threading.Tasks.Task<SystemGroupTarget?> ResolveItemAsync(
        ClientContext ctx, System.Guid itemUniqueId, string linkType, System.Threading.CancellationToken ct)
    {
        // Try as a file first.
        try
        {
            var file = ctx.Web.GetFileById(itemUniqueId);
            ctx.Load(file, f => f.Name, f => f.ServerRelativeUrl, f => f.Exists);
            await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, ct: ct);

            // GetFileById can load without throwing for an ID that is not a file. Exists is then
            // false, and control falls through to the folder lookup.
            if (file.Exists)
            {
                var url = BuildAbsoluteUrl(ctx.Url, file.ServerRelativeUrl);
                return new SystemGroupTarget(SystemGroupKind.SharingLink, file.Name, url, linkType);
            }
        }
        catch (ServerException notAFile)
        {
            Log.Debug("File by ID not found for {Id} on {Site}: {Error}",
                      itemUniqueId, ctx.Url, notAFile.Message);
        }

        // Not a file, try as a folder.
        try
        {
            var folder = ctx.Web.GetFolderById(itemUniqueId);
            ctx.Load(folder, f => f.Name, f => f.ServerRelativeUrl, f => f.Exists);
            await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, ct: ct);

            // As with the file, a folder that loads with Exists false falls through to the search
            // index below.
            if (folder.Exists)
            {
                var url = BuildAbsoluteUrl(ctx.Url, folder.ServerRelativeUrl);
                return new SystemGroupTarget(SystemGroupKind.SharingLink, folder.Name, url, linkType);
            }
        }
        catch (ServerException notAFolder)
        {
            Log.Debug("Folder by ID not found for {Id} on {Site}: {Error}",
                      itemUniqueId, ctx.Url, notAFolder.Message);
        }

        // Neither the file nor the folder lookup succeeded, so fall back to
        // the tenant search index.
        return await TryResolveViaSearchAsync(ctx, itemUniqueId, linkType, ct);
    }

    /// <summary>
    /// Last-resort resolution for an item that <see cref="ResolveItemAsync"/>
    /// could not resolve via <c>GetFileById</c>/<c>GetFolderById</c>: looks up
    /// the <c>Path</c>/<c>Title</c> of the indexed item whose <c>UniqueId</c>
    /// matches <paramref name="itemUniqueId"/>. Returns <c>null</c> if the
    /// item is genuinely unreachable (deleted, or outside the search index).
    /// </summary>
    private static async System.Threading.Tasks.Task<SystemGroupTarget?> TryResolveViaSearchAsync(
        ClientContext ctx, System.Guid itemUniqueId, string linkType, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            // The GUID is wrapped in braces inside the query text, so a Guid's default "D" format
            // produces "UniqueId:{xxxxxxxx-...}". Only the first result row is read, so RowLimit 1
            // is enough.
            var kq = new KeywordQuery(ctx)
            {
                QueryText = $"UniqueId:{{{itemUniqueId}}}",
                RowLimit = 1,
                TrimDuplicates = false,
            };
            kq.SelectProperties.Add("Path");
            kq.SelectProperties.Add("Title");
            // FileExtension is requested but not read below.
            kq.SelectProperties.Add("FileExtension");

            var executor = new SearchExecutor(ctx);
            var result = executor.ExecuteQuery(kq);
            await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, ct: ct);

            var table = result.Value
                .FirstOrDefault(t => t.TableType == KnownTableTypes.RelevantResults);

            if (table == null || table.RowCount == 0)
                return null;

            // Rows may arrive as a generic or a non-generic dictionary, and ToDict accepts both.
            var row = ToDict(table.ResultRows.First());
            string? path = row.TryGetValue("Path", out var p) ? p?.ToString() : null;
            string? title = row.TryGetValue("Title", out var t) ? t?.ToString() : null;

            if (string.IsNullOrEmpty(path))
                return null;

            // Derive a display name from the URL's last segment when Title
            // is absent.
            var name = !string.IsNullOrWhiteSpace(title)
                ? title
                : System.Uri.UnescapeDataString(
                    path.TrimEnd('/').Split('/')[^1]);

            // The " (via index)" suffix marks the name as coming from search rather than a direct
            // lookup. The path is used as-is because search returns an absolute URL.
            return new SystemGroupTarget(SystemGroupKind.SharingLink, $"{name} (via index)", path, linkType);
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (System.Exception ex)
        {
            Log.Debug("UniqueId search fallback failed for {Item} on {Site}: {Error}",
                      itemUniqueId, ctx.Url, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Converts a Search property-bag row to a <c>string → object</c>
    /// dictionary. A row that already is an <see cref="IDictionary{TKey,
    /// TValue}"/> is returned as-is.
    /// </summary>
    private static IDictionary<string, object> ToDict(object rawRow)
    {
        if (rawRow is IDictionary<string, object> dictRow)
            return dictRow;

        // Any other row type yields an empty dictionary, so the caller sees no Path and returns
        // null.
        var dict = new Dictionary<string, object>();
        if (rawRow is System.Collections.IDictionary plainDict)
        {
            foreach (System.Collections.DictionaryEntry kv in plainDict)
                dict[kv.Key.ToString()!] = kv.Value ?? string.Empty;
        }
        return dict;
    }

    private static string BuildAbsoluteUrl(string contextUrl, string serverRelative)
    {
        // An empty relative URL falls back to the context URL instead of producing a bare host.
        if (string.IsNullOrEmpty(serverRelative))
            return contextUrl;
        // Already-absolute values are returned unchanged to avoid prefixing the host twice. A
        // leading '/' is server-relative even where .NET reads it as an absolute file path.
        if (!serverRelative.StartsWith('/') && System.Uri.TryCreate(serverRelative, System.UriKind.Absolute, out _))
            return serverRelative;

        var uri = new System.Uri(contextUrl);
        return uri.Scheme + "://" + uri.Host + serverRelative;
    }
}
