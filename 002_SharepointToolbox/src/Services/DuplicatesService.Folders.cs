using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Folder mode reads the folders of the site's visible document libraries with CAML, and of its
/// subsites' when IncludeSubsites is set.
/// </summary>
public partial class DuplicatesService
{
    private static async Task<List<DuplicateItem>> CollectFolderItemsAsync(
        ClientContext ctx,
        DuplicateScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var (siteUrl, siteTitle) = await LoadSiteIdentityAsync(ctx, progress, ct);
        var host = new Uri(siteUrl).GetLeftPart(UriPartial.Authority);

        var lists = ctx.Web.Lists;
        ctx.Load(lists, ls => ls.Include(l => l.Title, l => l.BaseType, l => l.Hidden, l => l.RootFolder.Name));
        await ctx.ExecuteQueryRetryAsync(progress, ct);

        var allItems = new List<DuplicateItem>();
        foreach (var lib in lists)
        {
            if (lib.BaseType != BaseType.DocumentLibrary || lib.Hidden) continue;
            // The library may be named by its title or by its URL segment, as in file mode's path.
            if (!string.IsNullOrEmpty(options.Library)
                && !string.Equals(lib.Title, options.Library, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(lib.RootFolder.Name, options.Library.Trim('/'), StringComparison.OrdinalIgnoreCase))
                continue;

            // FSObjType 1 keeps folder rows only; RecursiveAll reaches folders at every depth.
            var query = new CamlQuery
            {
                ViewXml = "<View Scope=\"RecursiveAll\"><Query><Where><Eq><FieldRef Name=\"FSObjType\"/>" +
                          "<Value Type=\"Integer\">1</Value></Eq></Where></Query></View>"
            };
            await foreach (var li in SharePointPaginationHelper.GetAllItemsAsync(ctx, lib, query, ct))
            {
                var path = host + li["FileRef"];
                allItems.Add(new DuplicateItem
                {
                    Name = li["FileLeafRef"]?.ToString() ?? string.Empty,
                    Path = path,
                    Library = ExtractLibraryFromPath(path, siteUrl),
                    // Direct children only: subfolders and files one level down.
                    FolderCount = int.TryParse(li["FolderChildCount"]?.ToString(), out var folders) ? folders : null,
                    FileCount = int.TryParse(li["ItemChildCount"]?.ToString(), out var files) ? files : null,
                    SiteUrl = siteUrl,
                    SiteTitle = siteTitle
                });
            }

            progress.Report(OperationProgress.Indeterminate($"Collected {allItems.Count:N0} folders…"));
        }

        // Each subsite's own libraries, through its cloned context, when subsites are included.
        if (options.IncludeSubsites)
            foreach (var subsite in await LoadSubsitesAsync(ctx, progress, ct))
                allItems.AddRange(await CollectFolderItemsAsync(subsite, options with { IncludeSubsites = false }, progress, ct));

        return allItems;
    }
}
