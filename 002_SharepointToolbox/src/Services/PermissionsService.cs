/*
 * Walks a SharePoint site through CSOM and flattens its role assignments into PermissionEntry
 * rows. ScanSiteAsync drives the walk: web-level assignments and site collection admins first,
 * then each visible, non-excluded list and, when asked, its folders, then each subsite by
 * recursing with a cloned context. Every object's assignments go through ExtractPermissionsAsync,
 * which drops Limited Access, emits one row per user or SharePoint group, and attaches the object
 * a system group points at when a resolver was injected. All calls share the caller's
 * ClientContext, progress sink and cancellation token, and most round trips go through
 * ExecuteQueryRetryHelper.
 */
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

public class PermissionsService : IPermissionsService
{
    /// <summary>
    /// Callers that don't provide a resolver get no system-claim classification.
    /// </summary>
    public PermissionsService() : this(null) { }
    /// <summary>
    /// A null resolver leaves TargetUrl and TargetLabel null on every group entry, while
    /// SharingLinkType is still filled from the classification.
    /// </summary>
    public PermissionsService(ISystemGroupTargetResolver? systemGroupResolver) { _systemGroupResolver = systemGroupResolver; }

    private readonly ISystemGroupTargetResolver? _systemGroupResolver;

    /// <summary>
    /// Titles are matched case-insensitively, so "site assets" is skipped just like "Site Assets".
    /// A list in this set is skipped even when it is not hidden.
    /// </summary>
    private static readonly HashSet<string> ExcludedLists = new(StringComparer.OrdinalIgnoreCase)
    {
        "Access Requests",
        "App Packages",
        "appdata",
        "appfiles",
        "Apps in Testing",
        "Cache Profiles",
        "Composed Looks",
        "Content and Structure Reports",
        "Content type publishing error log",
        "Converted Forms",
        "Device Channels",
        "Form Templates",
        "fpdatasources",
        "List Template Gallery",
        "Long Running Operation Status",
        "Maintenance Log Library",
        "Images",
        "site collection images",
        "Master Docs",
        "Master Page Gallery",
        "MicroFeed",
        "NintexFormXml",
        "Quick Deploy Items",
        "Relationships List",
        "Reusable Content",
        "Reporting Metadata",
        "Reporting Templates",
        "Search Config List",
        "Site Assets",
        "Preservation Hold Library",
        "Site Pages",
        "Solution Gallery",
        "Style Library",
        "Suggested Content Browser Locations",
        "Theme Gallery",
        "TaxonomyHiddenList",
        "User Information List",
        "Web Part Gallery",
        "wfpub",
        "wfsvc",
        "Workflow History",
        "Workflow Tasks",
        "Pages"
    };

    /// <summary>
    /// Returns true when the server failed to resolve a claims-based principal.
    /// SPClaimProviderManager error messages are localised, so we check for several keywords
    /// across English and French.
    /// </summary>
    private static bool IsClaimsResolutionError(ServerException ex)
    {
        // A null message becomes empty, matches no keyword, and so yields false.
        var message = ex.Message ?? string.Empty;
        return message.Contains("Claims",    StringComparison.OrdinalIgnoreCase)
            || message.Contains("Revendications", StringComparison.OrdinalIgnoreCase) // French
            || message.Contains("Org ID",    StringComparison.OrdinalIgnoreCase)
            || message.Contains("ID org",    StringComparison.OrdinalIgnoreCase)
            || message.Contains("OrgIdToClaims", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans permissions across the site, lists, and folders, and the subsites when asked.
    /// </summary>
    public async Task<IReadOnlyList<PermissionEntry>> ScanSiteAsync(
        ClientContext ctx,
        ScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Entries accumulate in scan order: site rows, admin rows, then for each list its list
        // rows followed by its folder rows, then subsite rows.
        var results = new List<PermissionEntry>();

        // 1. Scan Site Level
        {
            // Only these three properties load here; the role assignments are fetched later, and
            // only when the web has unique permissions or inherited ones are asked for.
            ctx.Load(ctx.Web, w => w.HasUniqueRoleAssignments, w => w.Title, w => w.Url);
            await SharepointToolbox.Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

            // An inheriting web adds site-level entries only with IncludeInherited, but its site
            // collection admins are still listed below.
            if (options.IncludeInherited || ctx.Web.HasUniqueRoleAssignments)
            {
                var siteEntries = await GetWebPermissionsAsync(ctx, ctx.Web, options, progress, ct);
                results.AddRange(siteEntries);
            }

            // Admins are read on every call, including each recursive subsite call, because this
            // method does not know whether it is scanning the top site.
            var admins = await GetSiteCollectionAdminsAsync(ctx, progress, ct);
            results.AddRange(admins);
        }

        // 2. Scan Lists
        {
            ctx.Load(ctx.Web.Lists, l => l.Include(
                list => list.Title,
                list => list.Id,
                list => list.BaseTemplate,
                list => list.ItemCount,
                list => list.Hidden,
                list => list.DefaultViewUrl,
                list => list.HasUniqueRoleAssignments,
                list => list.RootFolder.ServerRelativeUrl
            ));
            // Each list's RootFolder.ServerRelativeUrl is also loaded in this batch.
            await ctx.ExecuteQueryAsync();

            foreach (var list in ctx.Web.Lists)
            {
                ct.ThrowIfCancellationRequested();

                // Skipped lists report no progress and add no entries, including folder entries.
                if (list.Hidden || ExcludedLists.Contains(list.Title)) continue;

                // The total is kept at least 10 above the current count and never below 100, so
                // the bar never reaches full. For example, 0 results report 0 of 100, and 150
                // results report 150 of 160.
                progress.Report(new OperationProgress(results.Count, Math.Max(results.Count + 10, 100), $"Reading '{list.Title}' ({list.ItemCount} items)"));

                // An inheriting list yields list-level entries only with IncludeInherited.
                if (options.IncludeInherited || list.HasUniqueRoleAssignments)
                {
                    // GetListPermissionsAsync builds the list's URL from its default view.
                    var listEntries = await GetListPermissionsAsync(ctx, list, options, progress, ct);
                    results.AddRange(listEntries);
                }

                // Folder scanning runs even when the list itself inherits, because a folder can
                // hold unique permissions under an inheriting list.
                if (options.ScanFolders)
                {
                    var folderEntries = await GetFolderPermissionsAsync(ctx, list, options, progress, ct);
                    results.AddRange(folderEntries);
                }
            }
        }

        // 3. Scan Subsites, each through its own context and with the same options
        if (options.IncludeSubsites)
        {
            ctx.Load(ctx.Web.Webs, ws => ws.Include(w => w.Url));
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);
            foreach (var subweb in ctx.Web.Webs)
            {
                // The recursive call passes the same options, so IncludeSubsites makes it descend
                // through every level of nested subsites. Each level keeps its own results list,
                // so the progress count restarts for each subsite.
                var subEntries = await ScanSiteAsync(ctx.Clone(subweb.Url), options, progress, ct);
                // The site collection admins were already listed for the top site.
                results.AddRange(subEntries.Where(e => e.GrantedThrough != "Site Collection Administrator"));
            }
        }

        return results;
    }

    private async Task<IEnumerable<PermissionEntry>> GetSiteCollectionAdminsAsync(ClientContext ctx, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Only users flagged IsSiteAdmin become entries; other site users are loaded but ignored.
        ctx.Load(ctx.Web.SiteUsers, us => us.Include(u => u.Title, u => u.LoginName, u => u.IsSiteAdmin));
        await ctx.ExecuteQueryAsync();

        var admins = ctx.Web.SiteUsers.Where(u => u.IsSiteAdmin)
            .Select(u => u.Title)
            .ToArray();
        // Both arrays come from the same collection with the same filter and order, so index i
        // pairs an admin's title with that admin's login.
        var logins = ctx.Web.SiteUsers.Where(u => u.IsSiteAdmin)
            .Select(u => u.LoginName)
            .ToArray();

        var results = new List<PermissionEntry>();

        for (int i = 0; i < admins.Length; i++)
        {
            // An admin entry's object is the site itself.
            results.Add(new PermissionEntry(
                ObjectType: "Site",
                Title: ctx.Web.Title,
                Url: ctx.Url,
                HasUniquePermissions: true,
                Users: admins[i],
                UserLogins: logins[i],
                GrantedThrough: "Site Collection Administrator",
                PermissionLevels: "Site Collection Administrator",
                PrincipalType: "User"
            ));
        }

        return results;
    }

    /// <summary>
    /// The web's own Title and Url label its rows, unlike the admin rows, which use ctx.Url.
    /// </summary>
    private async Task<IEnumerable<PermissionEntry>> GetWebPermissionsAsync(ClientContext ctx, Web web, ScanOptions options, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return await ExtractPermissionsAsync(ctx, web, "Site", web.Title, web.Url, options, progress, ct);
    }

    private async Task<IEnumerable<PermissionEntry>> GetListPermissionsAsync(ClientContext ctx, List list, ScanOptions options, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var docLink = list.DefaultViewUrl;
        if (!string.IsNullOrEmpty(docLink))
        {
            var uri = new Uri(ctx.Url);
            docLink = $"{uri.Scheme}://{uri.Host}{docLink}";
        }
        // A list without a default view URL is labelled with the site URL instead.
        return await ExtractPermissionsAsync(ctx, list, "List", list.Title, string.IsNullOrEmpty(docLink) ? ctx.Url : docLink,
            options, progress, ct);
    }

    private async Task<IEnumerable<PermissionEntry>> GetFolderPermissionsAsync(ClientContext ctx, List list, ScanOptions options, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var results = new List<PermissionEntry>();

        // RecursiveAll returns files and folders from every subfolder, ordered by ID, with up to
        // 500 rows per request. Files are dropped in the loop below.
        var camlQuery = new CamlQuery
        {
            ViewXml = @"<View Scope='RecursiveAll'>
                            <Query><OrderBy><FieldRef Name='ID'/></OrderBy></Query>
                            <RowLimit>500</RowLimit>
                        </View>"
        };

        ctx.Load(list, l => l.RootFolder.ServerRelativeUrl);
        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct); // root URL needed before pagination

        var rootUrl = list.RootFolder.ServerRelativeUrl.TrimEnd('/');
        // The root's segment count is the baseline for depth. For example, "/sites/hr/Docs" splits
        // into "", "sites", "hr" and "Docs", giving 4.
        int rootDepth = rootUrl.Split('/').Length;

        // Items are pulled from the pagination helper one at a time as an async stream.
        await foreach (var item in SharePointPaginationHelper.GetAllItemsAsync(ctx, list, camlQuery, ct))
        {
            ct.ThrowIfCancellationRequested();

            if (item.FileSystemObjectType != FileSystemObjectType.Folder)
                continue;

            var folderUrl = item["FileRef"]?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(folderUrl)) continue;

            // A FolderDepth of 999 skips the depth check, so folders at any depth are scanned.
            if (options.FolderDepth != 999)
            {
                // "/sites/hr/Docs/A/B" has 6 segments, which gives depth 2 against a root of 4.
                // With FolderDepth 1, only "/sites/hr/Docs/A" (depth 1) is kept.
                var depth = folderUrl.TrimEnd('/').Split('/').Length - rootDepth;
                if (depth > options.FolderDepth) continue;
            }

            var folder = item.Folder;
            // Each folder costs its own round trip for its name and URL, plus a second one in
            // ExtractPermissionsAsync for its assignments.
            ctx.Load(folder, f => f.ServerRelativeUrl, f => f.Name);
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

            var uri = new Uri(ctx.Url);
            var fullUrl = $"{uri.Scheme}://{uri.Host}{folder.ServerRelativeUrl}";

            // The list item, not the Folder object, is passed as the securable whose assignments
            // are read.
            var folderEntries = await ExtractPermissionsAsync(ctx, item, "Folder", folder.Name, fullUrl, options, progress, ct);
            results.AddRange(folderEntries);
        }

        return results;
    }

    /// <summary>
    /// The caller supplies objectType, title and url, and these are copied onto every row this
    /// object yields.
    /// </summary>
    private async Task<IEnumerable<PermissionEntry>> ExtractPermissionsAsync(
        ClientContext ctx,
        SecurableObject securable,
        string objectType,
        string title,
        string url,
        ScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var entries = new List<PermissionEntry>();
        // Without IncludeInherited an object that inherits its assignments (such as a folder)
        // adds no entries; with it, its inherited assignments are reported as not unique.
        ctx.Load(securable, o => o.RoleAssignments.Include(ra => ra.Member, ra => ra.RoleDefinitionBindings),
                        o => o.HasUniqueRoleAssignments);
        await SharepointToolbox.Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);
        // HasUniqueRoleAssignments is only known after the query, so inheriting objects still cost
        // a round trip before being dropped here.
        if (!options.IncludeInherited && !securable.HasUniqueRoleAssignments) return entries;

        foreach (var ra in securable.RoleAssignments)
        {
            var roleDefs = new List<string>();
            foreach (var rd in ra.RoleDefinitionBindings)
            {
                // Limited Access is matched by exact name and never appears in PermissionLevels.
                if (rd.Name == "Limited Access") continue;
                roleDefs.Add(rd.Name);
            }

            // An assignment whose only binding was Limited Access yields no entry at all.
            if (roleDefs.Count == 0) continue;

            var member = ra.Member;
            string memberTitle = member.Title;
            string memberLogin = member.LoginName;

            // System-group classification: a sharing-link or limited-access group gets the
            // object it opens (TargetLabel/TargetUrl) and its raw link type.
            var classification = PermissionEntryHelper.Classify(memberTitle);
            SystemGroupTarget? target = null;
            if (member.PrincipalType == PrincipalType.SharePointGroup
                && classification.Kind != SystemGroupKind.None)
            {
                if (_systemGroupResolver is not null)
                    target = await _systemGroupResolver.ResolveAsync(ctx, classification, ct);
            }

            // Only users and SharePoint groups are handled here; any other principal type, such as
            // a security group, adds no entry.
            switch (member.PrincipalType)
            {
                case PrincipalType.User:
                    entries.Add(new PermissionEntry(
                        ObjectType: objectType,
                        Title: title,
                        Url: url,
                        HasUniquePermissions: securable.HasUniqueRoleAssignments,
                        Users: memberTitle,
                        UserLogins: memberLogin,
                        GrantedThrough: "Direct Permissions",
                        PermissionLevels: string.Join(";", roleDefs),
                        PrincipalType: "User"
                    ));
                    break;

                case PrincipalType.SharePointGroup:
                    var group = (Group)member;
                    // Members are loaded only to test whether the group resolves; they are not
                    // copied into the entry.
                    ctx.Load(group.Users, u => u.Include(x => x.Title, x => x.LoginName, x => x.IsShareByEmailGuestUser));
                    await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

                    var groupType = "SharePointGroup";

                    // If every group member fails to resolve, skip the group entirely.
                    var allUnresolved = group.Users.Count > 0
                        && group.Users.All(u => string.IsNullOrEmpty(u.Title) && string.IsNullOrEmpty(u.LoginName));
                    // An empty group is not treated as unresolved, so it still produces an entry.
                    if (allUnresolved) break; // skip this group — members not resolvable

                    // The entry names the group; its members are expanded by the readers that need
                    // them (SharePointGroupResolver for the HTML report, the user access audit).
                    entries.Add(new PermissionEntry(
                        ObjectType: objectType,
                        Title: title,
                        Url: url,
                        HasUniquePermissions: securable.HasUniqueRoleAssignments,
                        Users: memberTitle,
                        UserLogins: memberLogin,
                        GrantedThrough: "SharePoint Group: " + memberTitle,
                        PermissionLevels: string.Join(";", roleDefs),
                        PrincipalType: groupType,
                        TargetUrl: target?.Url,
                        TargetLabel: target?.Label,
                        SharingLinkType: classification.LinkType
                    ));
                    break;
            }
        }

        return entries;
    }
}
