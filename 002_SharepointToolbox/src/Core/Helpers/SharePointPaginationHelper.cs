/*
 * Streams SharePoint list items and lists to callers as async sequences over CSOM, hiding
 * server-side paging. Both item methods put a paged RowLimit of 5000 into the CAML view and run
 * one ExecuteQueryAsync per page. Each yields that page's items, then copies the returned
 * ListItemCollectionPosition back onto the same query until none comes back. BuildPagedViewXml
 * rewrites a caller's view XML for that loop, and GetListsAsync loads a web's lists in a single
 * round trip. Nothing is fetched until the caller enumerates, and cancellation is checked before
 * each request.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client;

namespace SharepointToolbox.Core.Helpers
{
    /// <summary>
    /// Transparent CSOM pagination. SP caps every query at RowLimit
    /// (default 5000) and signals continuation via ListItemCollection.ListItemCollectionPosition.
    /// Consumer code can `await foreach` without worrying about pages or thresholds.
    /// </summary>
    public static class SharePointPaginationHelper
    {
        /// <summary>
        /// Page size for every request; a 12,000-item list takes three requests returning 5000,
        /// 5000 and 2000 items.
        /// </summary>
        private const int DefaultRowLimit = 5000;

        public static async IAsyncEnumerable<ListItem> GetAllItemsAsync(
            ClientContext ctx,
            List list,
            CamlQuery? baseQuery = null,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            var query = baseQuery ?? CamlQuery.CreateAllItemsQuery();
            // A passed-in CamlQuery is the same object, so the caller's query is modified; any
            // RowLimit it set is replaced by a paged 5000.
            query.ViewXml = BuildPagedViewXml(query.ViewXml, DefaultRowLimit);
            // Cleared so enumeration starts at the first page even when a reused query still holds
            // a position from an earlier run.
            query.ListItemCollectionPosition = null;

            do
            {
                ct.ThrowIfCancellationRequested();
                var items = list.GetItems(query);
                ctx.Load(items);
                await ctx.ExecuteQueryAsync();

                foreach (var item in items) yield return item;

                // A null position from the server ends the loop; otherwise the next request
                // resumes after this page.
                query.ListItemCollectionPosition = items.ListItemCollectionPosition;
            }
            while (query.ListItemCollectionPosition is not null);
        }

        public static async IAsyncEnumerable<ListItem> GetItemsInFolderAsync(
            ClientContext ctx,
            List list,
            string folderServerRelativeUrl,
            bool recursive,
            string[]? viewFields = null,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            viewFields ??= new[] { "FSObjType", "FileRef", "FileLeafRef", "FileDirRef", "File_x0020_Size" };
            var viewFieldsXml = string.Join(string.Empty,
                viewFields.Select(f => $"<FieldRef Name='{f}' />"));

            // RecursiveAll returns items at every depth below the folder; without it only the
            // folder's direct children come back.
            var scopeAttr = recursive ? " Scope='RecursiveAll'" : string.Empty;
            var xml = $"<View{scopeAttr}><Query></Query><ViewFields>{viewFieldsXml}</ViewFields>" +
                      $"<RowLimit Paged='TRUE'>{DefaultRowLimit}</RowLimit></View>";

            var query = new CamlQuery
            {
                ViewXml = xml,
                FolderServerRelativeUrl = folderServerRelativeUrl,
                ListItemCollectionPosition = null
            };

            do
            {
                ct.ThrowIfCancellationRequested();
                var items = list.GetItems(query);
                ctx.Load(items);
                await ctx.ExecuteQueryAsync();

                foreach (var item in items) yield return item;

                query.ListItemCollectionPosition = items.ListItemCollectionPosition;
            }
            while (query.ListItemCollectionPosition is not null);
        }

        /// <summary>
        /// The lists and libraries of a web, loaded in one round trip with the properties a scan
        /// of them reads (kind, template, visibility and root folder).
        /// </summary>
        public static async IAsyncEnumerable<List> GetListsAsync(
            ClientContext ctx,
            Web web,
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var lists = web.Lists;
            // Include loads only these properties, and RootFolder.ServerRelativeUrl comes in the
            // same round trip, so callers can read it without another query.
            ctx.Load(lists, ls => ls.Include(
                l => l.Title, l => l.BaseType, l => l.BaseTemplate, l => l.Hidden, l => l.RootFolder.ServerRelativeUrl));
            await ctx.ExecuteQueryAsync();

            foreach (var list in lists) yield return list;
        }

        internal static string BuildPagedViewXml(string existingXml, int rowLimit)
        {
            if (string.IsNullOrWhiteSpace(existingXml))
                return $"<View><RowLimit Paged='TRUE'>{rowLimit}</RowLimit></View>";

            // Any existing RowLimit is replaced whatever its attributes, e.g.
            // <RowLimit>100</RowLimit> becomes <RowLimit Paged='TRUE'>5000</RowLimit>.
            if (Regex.IsMatch(existingXml, @"<RowLimit[^>]*>\d+</RowLimit>", RegexOptions.IgnoreCase))
            {
                return Regex.Replace(
                    existingXml,
                    @"<RowLimit[^>]*>\d+</RowLimit>",
                    $"<RowLimit Paged='TRUE'>{rowLimit}</RowLimit>",
                    RegexOptions.IgnoreCase);
            }

            // With no RowLimit, one is inserted before the closing View tag; XML with no </View>
            // is returned unchanged.
            return existingXml.Replace(
                "</View>",
                $"<RowLimit Paged='TRUE'>{rowLimit}</RowLimit></View>",
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
