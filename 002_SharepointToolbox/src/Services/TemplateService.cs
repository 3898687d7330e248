/*
 * Copies a SharePoint site's structure into a SiteTemplate and later rebuilds that structure on a
 * newly created site. Capture reads the web's title, description, template and logo URL. Then,
 * depending on the options, it walks the non-system lists, the folder tree of each document
 * library, and the site groups with the role names bound to each group. Apply creates a team or
 * communication site based on SiteType, opens a context cloned from the admin context, and
 * recreates libraries, nested folders, groups with their roles and the logo URL, in that order.
 * Site creation errors propagate, while a failure on one library, folder, group or the logo is
 * logged and skipped.
 */
using System.Text.Json;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Template capture and application service.
/// Captures site structure (libraries, folders, groups) and replays it onto a new site.
/// </summary>
public class TemplateService : ITemplateService
{
    /// <summary>
    /// Captures a site's structure as a <see cref="SiteTemplate"/>.
    /// </summary>
    public async Task<SiteTemplate> CaptureTemplateAsync(
        ClientContext ctx,
        SiteTemplateOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Title, Description, Url, WebTemplate, SiteLogoUrl and the list collection are queued
        // here and fetched in the single round trip below.
        var web = ctx.Web;
        ctx.Load(web,
            w => w.Title,
            w => w.Description,
            w => w.Url,
            w => w.WebTemplate,
            w => w.SiteLogoUrl);
        ctx.Load(web.Lists);
        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

        // Determine site type
        var siteType = web.WebTemplate switch
        {
            "STS" => "Team",
            _ => "Classic"
        };

        // Only "STS" maps to Team in the switch above, so any other template is recorded as
        // Classic and is recreated as a communication site. Settings stays null when
        // CaptureSettings is off, and ApplyTemplateAsync then falls back to an empty description.
        var template = new SiteTemplate
        {
            Name = web.Title,
            SourceUrl = web.Url,
            SiteType = siteType,
            CapturedAt = DateTime.UtcNow,
            Options = options,
            Settings = !options.CaptureSettings ? null : new TemplateSettings
            {
                Title = web.Title,
                Description = web.Description ?? string.Empty
            }
        };

        // Enumerate non-system libraries
        var lists = web.Lists.AsEnumerable()
            .Where(l => !SystemListNames.Contains(l.Title))
            .Where(l => l.BaseType == BaseType.DocumentLibrary || l.BaseType == BaseType.GenericList)
            .Where(_ => options.CaptureLibraries)
            .ToList();

        // Only document libraries and generic lists whose titles are not in SystemListNames
        // (compared ignoring case) remain. The list is empty when CaptureLibraries is false,
        // because the last Where rejects every element, so the loop does nothing and the progress
        // reports below show 0 of 0.
        int listProcessed = 0;
        foreach (var list in lists)
        {
            ct.ThrowIfCancellationRequested();
            listProcessed++;
            // Progress counts lists from 1, so the third of eight lists reports 3/8.
            progress.Report(new OperationProgress(listProcessed, lists.Count, $"Capturing: {list.Title}", false));

            var libInfo = new TemplateLibraryInfo
            {
                Name = list.Title,
                BaseTemplate = list.BaseTemplate
            };

            // Folders are captured only for document libraries and only when CaptureFolders is
            // set; generic lists always get an empty folder set.
            if (options.CaptureFolders && list.BaseType == BaseType.DocumentLibrary)
            {
                // Each library costs a root-folder query plus a paged enumeration of its items.
                // The result holds only tree roots, with descendants nested under Children.
                libInfo.Folders = await EnumerateLibraryFoldersAsync(ctx, list, ct);
            }

            template.Libraries.Add(libInfo);
        }

        // Permission groups (if requested)
        if (options.CapturePermissionGroups)
        {
            // Progress stays at lists.Count/lists.Count because groups are not counted separately.
            progress.Report(new OperationProgress(lists.Count, lists.Count, "Reading permission groups...", false));

            var siteGroups = ctx.Web.SiteGroups;
            ctx.Load(siteGroups);
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

            // Each site group becomes one TemplatePermissionGroup even when it has no role on the
            // web; in that case RoleDefinitions stays empty.
            foreach (var group in siteGroups.AsEnumerable())
            {
                ct.ThrowIfCancellationRequested();
                var pgInfo = new TemplatePermissionGroup
                {
                    Name = group.Title,
                    Description = group.Description ?? string.Empty
                };

                // Load role assignments for the group
                var roleAssignments = ctx.Web.RoleAssignments;
                // The web's whole role-assignment collection, with each Member, is reloaded for
                // every group. A site with G groups therefore makes G of these round trips, plus
                // one more for each matching assignment.
                ctx.Load(roleAssignments, r => r.Include(ra => ra.Member));
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

                foreach (var ra in roleAssignments.AsEnumerable())
                {
                    ct.ThrowIfCancellationRequested();
                    // Principal ids are compared, so only assignments held by this group
                    // contribute their bindings.
                    if (ra.Member.Id != group.Id)
                        continue;

                    var bindings = ra.RoleDefinitionBindings;
                    ctx.Load(bindings);
                    await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);
                    foreach (var binding in bindings.AsEnumerable())
                    {
                        // Only binding names are stored. ApplyTemplateAsync looks them up by name
                        // on the new site.
                        pgInfo.RoleDefinitions.Add(binding.Name);
                    }
                }

                template.PermissionGroups.Add(pgInfo);
            }
        }

        // Logo
        if (options.CaptureLogo && !string.IsNullOrEmpty(web.SiteLogoUrl))
        {
            // Only the URL string is copied, not the image, so the new site references the same
            // logo location.
            template.Logo = new TemplateLogo
            {
                LogoUrl = web.SiteLogoUrl,
            };
        }

        // The final report reuses the list count, so the bar reads complete even when no lists
        // were captured (0/0).
        progress.Report(new OperationProgress(lists.Count, lists.Count, "Capture complete.", false));
        return template;
    }

    /// <summary>
    /// Applies a <see cref="SiteTemplate"/> to create a new site.
    /// </summary>
    public async Task<string> ApplyTemplateAsync(
        ClientContext adminCtx,
        SiteTemplate template,
        string newSiteTitle,
        string newSiteAlias,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Step 1: create the site
        progress.Report(new OperationProgress(0, 0, $"Creating {template.SiteType} site: {newSiteTitle}...", false));

        // siteUrl is assigned in both branches from the created web's Url. Errors from site
        // creation are not caught, so a failure here ends the call before anything else is
        // created.
        string siteUrl;
        if (template.SiteType.Equals("Team", StringComparison.OrdinalIgnoreCase))
        {
            // The team site is addressed by Alias only. Its URL is not set here and is read back
            // from the new web below.
            var teamCreation = new PnP.Framework.Sites.TeamSiteCollectionCreationInformation
            {
                DisplayName = newSiteTitle,
                Alias = newSiteAlias,
                Description = template.Settings?.Description ?? string.Empty,
                IsPublic = false // Default to private; caller can modify post-creation
            };

            // The context returned by CreateSiteAsync is used only to read the new web's Url and
            // is then disposed. Later steps use a separate clone.
            var teamCtx = await adminCtx.CreateSiteAsync(teamCreation);
            try
            {
                teamCtx.Load(teamCtx.Web, w => w.Url);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(teamCtx, progress, ct);
                siteUrl = teamCtx.Web.Url;
            }
            finally
            {
                teamCtx?.Dispose();
            }
        }
        else
        {
            // Classic site: use communication site as base
            // For classic sites, the "Url" must be the full URL
            var adminUri = new Uri(adminCtx.Url);
            var baseUrl = adminUri.Host.Replace("-admin.", ".", StringComparison.OrdinalIgnoreCase);
            var newSiteUrl = $"https://{baseUrl}/sites/{newSiteAlias}";

            var commCreation = new PnP.Framework.Sites.CommunicationSiteCollectionCreationInformation
            {
                Title = newSiteTitle,
                Url = newSiteUrl,
                Description = template.Settings?.Description ?? string.Empty
            };

            var commCtx = await adminCtx.CreateSiteAsync(commCreation);
            try
            {
                commCtx.Load(commCtx.Web, w => w.Url);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(commCtx, progress, ct);
                siteUrl = commCtx.Web.Url;
            }
            finally
            {
                commCtx?.Dispose();
            }
        }

        // Step 2: open the new site context (a clone keeps the admin context's sign-in)
        var newCtx = adminCtx.Clone(siteUrl);

        // newCtx is disposed in the finally whichever step throws. The completion report and the
        // return run only when no exception escapes.
        try
        {
            // Step 3: create document libraries + folders
            if (template.Libraries.Count > 0)
            {
                // Libraries are created in template order, and progress counts libraries, for
                // example 2/5.
                int libProgress = 0;
                foreach (var lib in template.Libraries)
                {
                    ct.ThrowIfCancellationRequested();
                    libProgress++;
                    progress.Report(new OperationProgress(libProgress, template.Libraries.Count,
                        $"Creating library: {lib.Name}", false));

                    try
                    {
                        // Only the title and the captured BaseTemplate number carry over to the
                        // new list.
                        var creationInfo = new ListCreationInformation
                        {
                            Title = lib.Name,
                            TemplateType = lib.BaseTemplate
                        };
                        var newList = newCtx.Web.Lists.Add(creationInfo);
                        // The list must exist on the server before folders are added to it, hence
                        // this round trip before the recursion.
                        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(newCtx, progress, ct);

                        // Recursively recreate folder hierarchy
                        if (lib.Folders.Count > 0)
                        {
                            await CreateFoldersFromTemplateAsync(newCtx, newList, lib.Folders, progress, ct);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing library is logged and skipped together with its folders, and
                        // the later libraries still run.
                        Serilog.Log.Warning("Failed to create library {Name}: {Error}", lib.Name, ex.Message);
                    }
                }
            }

            // Step 4: create permission groups
            if (template.PermissionGroups.Count > 0)
            {
                // Reports 0/0 because group creation has no counted progress.
                progress.Report(new OperationProgress(0, 0, "Creating permission groups...", false));

                foreach (var group in template.PermissionGroups)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var groupCreation = new GroupCreationInformation
                        {
                            Title = group.Name,
                            Description = group.Description
                        };
                        // The group and its role assignments are only queued on newCtx and are
                        // sent together by the single query below. The inner catch therefore sees
                        // only errors raised while queueing. An error the server reports for any
                        // of them surfaces at that query and is logged as a failure to create the
                        // group.
                        var newGroup = newCtx.Web.SiteGroups.Add(groupCreation);

                        // Assign role definitions
                        foreach (var roleName in group.RoleDefinitions)
                        {
                            try
                            {
                                var roleDef = newCtx.Web.RoleDefinitions.GetByName(roleName);
                                // Each role name gets its own binding collection and its own
                                // RoleAssignments.Add, so a group with Edit and Read queues two
                                // Add calls.
                                var bindingCol = new RoleDefinitionBindingCollection(newCtx) { roleDef };
                                newCtx.Web.RoleAssignments.Add(newGroup, bindingCol);
                            }
                            catch (Exception ex)
                            {
                                Serilog.Log.Warning("Failed to assign role {Role} to group {Group}: {Error}",
                                    roleName, group.Name, ex.Message);
                            }
                        }

                        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(newCtx, progress, ct);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning("Failed to create group {Name}: {Error}", group.Name, ex.Message);
                    }
                }
            }

            // Step 5: logo
            if (template.Logo != null && !string.IsNullOrEmpty(template.Logo.LogoUrl))
            {
                try
                {
                    // Update marks the web as changed so the query below sends the new
                    // SiteLogoUrl.
                    newCtx.Web.SiteLogoUrl = template.Logo.LogoUrl;
                    newCtx.Web.Update();
                    await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(newCtx, progress, ct);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning("Failed to set site logo: {Error}", ex.Message);
                }
            }
        }
        finally
        {
            newCtx.Dispose();
        }

        // Progress switches to 1/1 for the completion message. siteUrl is the URL read back from
        // the created web.
        progress.Report(new OperationProgress(1, 1, $"Template applied. Site created at: {siteUrl}", false));
        return siteUrl;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static readonly HashSet<string> SystemListNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Style Library", "Form Templates", "Site Assets", "Site Pages",
        "Composed Looks", "Master Page Gallery", "Web Part Gallery",
        "Theme Gallery", "Solution Gallery", "List Template Gallery",
        "Converted Forms", "Customized Reports", "Content type publishing error log",
        "TaxonomyHiddenList", "appdata", "appfiles"
    };

    /// <summary>
    /// Builds a library's folder tree. It loads the root folder URL and enumerates every item
    /// recursively with only four fields, keeping folders. It then turns server-relative paths into
    /// library-relative ones and links each folder to its parent.
    /// </summary>
    private static async Task<List<TemplateFolderInfo>> EnumerateLibraryFoldersAsync(
        ClientContext ctx, List list, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        ctx.Load(list.RootFolder, f => f.ServerRelativeUrl);
        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, null, ct);

        // Trimming the trailing '/' keeps the prefix checks and the slicing below consistent
        // whether or not the URL ends with one.
        var rootUrl = list.RootFolder.ServerRelativeUrl.TrimEnd('/');

        // Use SharePointPaginationHelper.GetItemsInFolderAsync to enumerate folders recursively
        var folders = new List<(string relativePath, string parentRelPath)>();

        await foreach (var item in SharePointPaginationHelper.GetItemsInFolderAsync(
            ctx, list, rootUrl, recursive: true, ct: ct,
            viewFields: ["FSObjType", "FileLeafRef", "FileRef", "FileDirRef"]))
        {
            if (item["FSObjType"]?.ToString() != "1") // 1 = Folder
                continue;

            var name = item["FileLeafRef"]?.ToString() ?? string.Empty;
            var fileRef = (item["FileRef"]?.ToString() ?? string.Empty).TrimEnd('/');
            var fileDirRef = (item["FileDirRef"]?.ToString() ?? string.Empty).TrimEnd('/');

            // Items without a name or a path are skipped.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(fileRef))
                continue;
            // Only the matching folder itself is dropped here. Its subfolders still arrive from
            // the enumeration and become roots, because their parent is missing from the map.
            if (name.StartsWith("_", StringComparison.Ordinal) || name.Equals("Forms", StringComparison.OrdinalIgnoreCase))
                continue;

            // With rootUrl /sites/a/Docs and FileRef /sites/a/Docs/A/B this gives A/B. A FileRef
            // outside rootUrl falls back to the bare name.
            var relativePath = fileRef.StartsWith(rootUrl, StringComparison.OrdinalIgnoreCase)
                ? fileRef[rootUrl.Length..].TrimStart('/')
                : name;

            // FileDirRef /sites/a/Docs/A gives parent A. A top-level folder has FileDirRef equal
            // to rootUrl, so it gets an empty parent and becomes a root.
            var parentRelPath = fileDirRef.StartsWith(rootUrl, StringComparison.OrdinalIgnoreCase)
                ? fileDirRef[rootUrl.Length..].TrimStart('/')
                : string.Empty;

            folders.Add((relativePath, parentRelPath));
        }

        // Build tree structure from flat folder list
        var folderMap = folders.ToDictionary(f => f.relativePath, f => new TemplateFolderInfo
        {
            Name = System.IO.Path.GetFileName(f.relativePath),
            RelativePath = f.relativePath,
            Children = []
        }, StringComparer.OrdinalIgnoreCase);

        // folderMap is keyed by relative path ignoring case, and ToDictionary throws on a
        // duplicate key. Names come from GetFileName, so A/B gives B. The objects are shared
        // through the map, so nesting comes out right even when a child is listed before its
        // parent.
        var roots = new List<TemplateFolderInfo>();
        foreach (var (relPath, parentRelPath) in folders)
        {
            // The lookup succeeds for every entry, since the map was built from this same list.
            if (!folderMap.TryGetValue(relPath, out var folderInfo)) continue;

            if (!string.IsNullOrEmpty(parentRelPath) && folderMap.TryGetValue(parentRelPath, out var parent))
            {
                parent.Children.Add(folderInfo);
            }
            else
            {
                roots.Add(folderInfo);
            }
        }

        return roots;
    }

    /// <summary>
    /// Resolves the new library's root folder URL once and uses it as the first parent for the
    /// recursive creation.
    /// </summary>
    private static async Task CreateFoldersFromTemplateAsync(
        ClientContext ctx,
        List list,
        List<TemplateFolderInfo> folders,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Get root folder URL
        ctx.Load(list.RootFolder, f => f.ServerRelativeUrl);
        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

        var rootUrl = list.RootFolder.ServerRelativeUrl.TrimEnd('/');
        await CreateFoldersRecursiveAsync(ctx, rootUrl, folders, progress, ct);
    }

    /// <summary>
    /// Works depth-first with one round trip per folder. A parent is created before its children
    /// because each child's URL extends the parent's, for example /sites/new/Docs/A and then
    /// /sites/new/Docs/A/B.
    /// </summary>
    private static async Task CreateFoldersRecursiveAsync(
        ClientContext ctx,
        string parentUrl,
        List<TemplateFolderInfo> folders,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                // The URL is rebuilt from Name along the tree, not from RelativePath, so captured
                // roots are recreated directly under the library root.
                var folderUrl = $"{parentUrl}/{folder.Name}";
                ctx.Web.Folders.Add(folderUrl);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

                if (folder.Children.Count > 0)
                {
                    await CreateFoldersRecursiveAsync(ctx, folderUrl, folder.Children, progress, ct);
                }
            }
            catch (Exception ex)
            {
                // When creating a folder fails, its children are never attempted, while its
                // siblings continue.
                Serilog.Log.Warning("Failed to create folder {Path}: {Error}", folder.RelativePath, ex.Message);
            }
        }
    }
}
