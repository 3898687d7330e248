using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Builds a flat list of permission entries for a site, its lists and libraries and their folders,
/// with one entry per principal per object.
/// </summary>
public class PermissionsService : IPermissionsService
{
    /// <summary>
    /// Callers that don't provide a resolver get no system-claim classification.
    /// </summary>
    public PermissionsService() : this(null) { }
    /// <summary>
    /// With a null resolver, stripped claim principals keep their trimmed names and are never
    /// dropped as members-only.
    /// </summary>
    public PermissionsService(ISystemGroupTargetResolver? systemGroupResolver) { _systemGroupResolver = systemGroupResolver; }

    private readonly ISystemGroupTargetResolver? _systemGroupResolver;

    /// <summary>
    /// Matching ignores case, so "pages" and "Pages" both skip; any list whose title appears here
    /// is never scanned, even with unique permissions.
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
        // A null message becomes empty so that the keyword checks below return false instead of
        // throwing.
        var message = ex.Message ?? string.Empty;
        return message.Contains("Claims",    StringComparison.OrdinalIgnoreCase)
            || message.Contains("Revendications", StringComparison.OrdinalIgnoreCase) // French
            || message.Contains("Org ID",    StringComparison.OrdinalIgnoreCase)
            || message.Contains("ID org",    StringComparison.OrdinalIgnoreCase)
            || message.Contains("OrgIdToClaims", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans permissions across the site, lists, and folders.
    /// </summary>
    public async Task<IReadOnlyList<PermissionEntry>> ScanSiteAsync(
        ClientContext ctx,
        ScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var results = new List<PermissionEntry>();

        // 1. Scan Site Level
        if (options.IncludeSiteLevelPermissions)
        {
            // Only these three properties load here; the role assignments are fetched later, and
            // only when the web has unique permissions.
            ctx.Load(ctx.Web, w => w.HasUniqueRoleAssignments, w => w.Title, w => w.Url);
            await SharepointToolbox.Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

            // An inheriting root web adds no site-level entries, but its site collection admins
            // are still listed below.
            if (ctx.Web.HasUniqueRoleAssignments)
            {
                var siteEntries = await GetWebPermissionsAsync(ctx, ctx.Web, options, progress, ct);
                results.AddRange(siteEntries);
            }

            // Admins are only read when site-level scanning is on, because this check sits inside
            // that block.
            if (options.IncludeSiteCollectionAdmins)
            {
                var admins = await GetSiteCollectionAdminsAsync(ctx, progress, ct);
                results.AddRange(admins);
            }
        }

        // 2. Scan Lists
        if (options.IncludeLists || options.IncludeDocumentLibraries || options.IncludeFolders)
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
            // This load uses the plain ExecuteQueryAsync without the retry helper, so a throttled
            // request here fails the whole scan.
            await ctx.ExecuteQueryAsync();

            foreach (var list in ctx.Web.Lists)
            {
                ct.ThrowIfCancellationRequested();

                // Hidden lists are skipped before the options are checked, so no option can bring
                // them back.
                if (list.Hidden || ExcludedLists.Contains(list.Title)) continue;

                bool isDocLib = list.BaseTemplate == (int)ListTemplateType.DocumentLibrary;

                // Generic lists need IncludeLists and document libraries need
                // IncludeDocumentLibraries. With only IncludeFolders set, every list is skipped
                // and the folder scan never runs.
                if (!options.IncludeLists && !isDocLib) continue;
                if (!options.IncludeDocumentLibraries && isDocLib) continue;

                // The total is an estimate, not a count of objects: with 40 results it reports 40
                // of 100, and with 150 it reports 150 of 160.
                progress.Report(new OperationProgress(results.Count, Math.Max(results.Count + 10, 100), list.Title, $"Reading '{list.Title}' ({list.ItemCount} items)", SiteUrl: ctx.Url));

                // List-level entries depend on IncludeLists even for libraries, so a library
                // reached only through IncludeDocumentLibraries yields folder entries but no list
                // entry.
                if (options.IncludeLists && list.HasUniqueRoleAssignments)
                {
                    var listEntries = await GetListPermissionsAsync(ctx, list, options, progress, ct);
                    results.AddRange(listEntries);
                }

                // Folders are walked whether or not the list itself inherits, since a folder can
                // break inheritance on its own.
                if (options.IncludeFolders)
                {
                    var folderEntries = await GetFolderPermissionsAsync(ctx, list, options, progress, ct);
                    results.AddRange(folderEntries);
                }
            }
        }

        return results;
    }

    private async Task<IEnumerable<PermissionEntry>> GetSiteCollectionAdminsAsync(ClientContext ctx, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Loading the site users costs one round trip; admins are then picked out on the client.
        ctx.Load(ctx.Web.SiteUsers, us => us.Include(u => u.Title, u => u.LoginName, u => u.IsSiteAdmin));
        await ctx.ExecuteQueryAsync();

        // Both arrays come from the same filter over the same loaded collection, so index i gives
        // the title and login of the same user.
        var admins = ctx.Web.SiteUsers.Where(u => u.IsSiteAdmin)
            .Select(u => u.Title)
            .ToArray();
        var logins = ctx.Web.SiteUsers.Where(u => u.IsSiteAdmin)
            .Select(u => u.LoginName)
            .ToArray();

        var results = new List<PermissionEntry>();

        for (int i = 0; i < admins.Length; i++)
        {
            // The login goes into Url because an admin entry has no object link of its own.
            results.Add(new PermissionEntry
            {
                ObjectType = "Site",
                SiteUrl = ctx.Url,
                Title = admins[i],
                Url = logins[i],
                HasUniquePermissions = true,
                Users = logins[i],
                UserLogins = logins[i],
                GrantedThrough = "Site Collection Administrator",
                PermissionLevels = "Site Collection Administrator",
                Type = "User"
            });
        }

        return results;
    }

    private async Task<IEnumerable<PermissionEntry>> GetWebPermissionsAsync(ClientContext ctx, Web web, ScanOptions options, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return await ExtractPermissionsAsync(ctx, web, "Site", web.Title, web.Url, options, progress, ct);
    }

    private async Task<IEnumerable<PermissionEntry>> GetListPermissionsAsync(ClientContext ctx, List list, ScanOptions options, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // DefaultViewUrl is server-relative, so the scheme and host of the context URL go in front
        // of it. An empty value falls back to the site URL.
        var docLink = list.DefaultViewUrl;
        if (!string.IsNullOrEmpty(docLink))
        {
            var uri = new Uri(ctx.Url);
            docLink = $"{uri.Scheme}://{uri.Host}{docLink}";
        }
        return await ExtractPermissionsAsync(ctx, list, "List", list.Title, docLink ?? ctx.Url,
            options, progress, ct);
    }

    private async Task<IEnumerable<PermissionEntry>> GetFolderPermissionsAsync(ClientContext ctx, List list, ScanOptions options, IProgress<OperationProgress> progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var results = new List<PermissionEntry>();

        // RecursiveAll returns items from every subfolder. Ordering by ID with a 500-row limit
        // gives stable paging below the list view threshold.
        var camlQuery = new CamlQuery
        {
            ViewXml = @"<View Scope='RecursiveAll'>
                            <Query><OrderBy><FieldRef Name='ID'/></OrderBy></Query>
                            <RowLimit>500</RowLimit>
                        </View>"
        };

        // This loads RootFolder again even though the caller already has it loaded, so the method
        // does not rely on what the caller fetched.
        ctx.Load(list, l => l.RootFolder.ServerRelativeUrl);
        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct); // root URL needed before pagination

        var rootUrl = list.RootFolder.ServerRelativeUrl.TrimEnd('/');
        // Depth counts path segments relative to the root. For root "/sites/a/Docs" (4 parts),
        // "/sites/a/Docs/X/Y" (6 parts) is depth 2.
        int rootDepth = rootUrl.Split('/').Length;

        await foreach (var item in SharePointPaginationHelper.GetAllItemsAsync(ctx, list, camlQuery, ct))
        {
            ct.ThrowIfCancellationRequested();

            if (item.FileSystemObjectType != FileSystemObjectType.Folder)
                continue;

            var folderUrl = item["FileRef"]?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(folderUrl)) continue;

            // The value 999 turns off the depth limit.
            if (options.FolderDepth != 999)
            {
                var depth = folderUrl.TrimEnd('/').Split('/').Length - rootDepth;
                if (depth > options.FolderDepth) continue;
            }

            // One round trip per folder fetches its name and URL, so the cost grows with the
            // number of folders.
            var folder = item.Folder;
            ctx.Load(folder, f => f.ServerRelativeUrl, f => f.Name);
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

            var uri = new Uri(ctx.Url);
            var fullUrl = $"{uri.Scheme}://{uri.Host}{folder.ServerRelativeUrl}";

            // The list item is passed rather than the folder, because the role assignments sit on
            // the item.
            var folderEntries = await ExtractPermissionsAsync(ctx, item, "Folder", folder.Name, fullUrl, options, progress, ct);
            results.AddRange(folderEntries);
        }

        return results;
    }

    private async Task<IEnumerable<PermissionEntry>> ExtractPermissionsAsync(
        ClientContext ctx,
        SecurableObject obj,
        string objectType,
        string title,
        string url,
        ScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var entries = new List<PermissionEntry>();
        // HasUniqueRoleAssignments loads but is never checked, so inherited assignments on a
        // folder are reported too.
        ctx.Load(obj, o => o.RoleAssignments.Include(ra => ra.Member, ra => ra.RoleDefinitionBindings),
                        o => o.HasUniqueRoleAssignments);
        await SharepointToolbox.Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

        foreach (var ra in obj.RoleAssignments)
        {
            var roleDefs = new List<string>();
            foreach (var rd in ra.RoleDefinitionBindings)
            {
                // The read-only level is matched by its exact name "Lire", so other names for that
                // level are not caught here.
                if (!options.IncludeReadOnlyPermissionUsers && rd.Name == "Lire") continue;
                if (rd.Name == "Limited Access") continue;
                roleDefs.Add(rd.Name);
            }

            // A principal whose only levels were filtered out, such as Limited Access, produces no
            // entry.
            if (roleDefs.Count == 0) continue;

            var member = ra.Member;
            string memberTitle = member.Title;
            string memberLogin = member.LoginName;
            string url2 = url;

            // System-claim filter + system-group classification
            if (member.PrincipalType == PrincipalType.User
                && member.LoginName.StartsWith("c:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the result from the title decides classification; the login is stripped
                // only so its display text matches.
                bool removed = SharepointToolbox.Core.Helpers.ClaimSystemFilter.TryRemoveClaimSegments(ref memberTitle);
                SharepointToolbox.Core.Helpers.ClaimSystemFilter.TryRemoveClaimSegments(ref memberLogin);
                if (removed && _systemGroupResolver is not null)
                {
                    var classification = await _systemGroupResolver.ClassifyAsync(
                        ctx, obj, objectType, memberTitle, ct);
                    // Claims classed as members-only are dropped entirely instead of being
                    // relabelled.
                    if (classification == SharepointToolbox.Core.Helpers.SystemGroupClassification.MembersOnly) continue;
                    memberTitle = SharepointToolbox.Core.Helpers.SystemGroupResolver.ToUniversalLabel(memberTitle, classification);
                }
            }

            // Principal types other than User and SharePointGroup, such as security groups, fall
            // through and add no entry.
            switch (member.PrincipalType)
            {
                case PrincipalType.User:
                    entries.Add(new PermissionEntry
                    {
                        ObjectType = objectType,
                        SiteUrl = ctx.Url,
                        Title = title,
                        Url = url2,
                        HasUniquePermissions = true,
                        Users = memberTitle,
                        UserLogins = memberLogin,
                        GrantedThrough = "Direct Permissions",
                        PermissionLevels = string.Join(";", roleDefs),
                        Type = "User"
                    });
                    break;

                case PrincipalType.SharePointGroup:
                    var group = (Group)member;
                    // Each group costs its own round trip, even when the same group shows up on
                    // many objects.
                    ctx.Load(group.Users, u => u.Include(x => x.Title, x => x.LoginName, x => x.IsShareByEmailGuestUser));
                    await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

                    var groupUsers = new List<string>();
                    var groupLogins = new List<string>();
                    var groupType = "SharePoint Group";

                    // If every group member fails to resolve, skip the group entirely.
                    var allUnresolved = group.Users.Count > 0
                        && group.Users.All(u => string.IsNullOrEmpty(u.Title) && string.IsNullOrEmpty(u.LoginName));
                    // An empty group is not treated as unresolved, so it still produces an entry
                    // with blank member lists.
                    if (allUnresolved) break; // skip this group — members not resolvable

                    // Use array indexers + typed delegates; Title/LoginName are inherited from Principal
                    var users = group.Users.Select<User, string>(u => u.Title).ToArray();
                    var logins = group.Users.Select<User, string>(u => u.LoginName).ToArray();
                    // Titles are kept even when empty, so Members and MemberLogins can hold
                    // different counts.
                    for (var ui = 0; ui < users.Length; ui++)
                    {
                        groupUsers.Add(users[ui]);
                        // Only add non-empty logins
                        if (!string.IsNullOrEmpty(logins[ui]))
                            groupLogins.Add(logins[ui]);
                    }

                    entries.Add(new PermissionEntry
                    {
                        ObjectType = objectType,
                        SiteUrl = ctx.Url,
                        Title = title,
                        Url = url2,
                        HasUniquePermissions = true,
                        Users = memberTitle,
                        UserLogins = memberLogin,
                        GrantedThrough = "SharePoint Group: " + memberTitle,
                        PermissionLevels = string.Join(";", roleDefs),
                        Type = groupType,
                        Members = string.Join("; ", groupUsers),
                        MemberLogins = string.Join("; ", groupLogins)
                    });
                    break;
            }
        }

        return entries;
    }
}
