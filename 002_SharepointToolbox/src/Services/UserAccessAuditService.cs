using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Service for auditing a specific user's access across SharePoint sites.
/// Iterates sites sequentially, scans permissions, and transforms results into UserAccessEntry records.
/// Sites are scanned one after another, not concurrently.
/// </summary>
public class UserAccessAuditService : IUserAccessAuditService
{
    private readonly IPermissionsService _permissionsService;

    /// <summary>
    /// Role definitions considered high-privilege.
    /// </summary>
    private static readonly HashSet<string> HighPrivilegeLevels = new(StringComparer.OrdinalIgnoreCase)
    {
        "Full Control",
        "Site Collection Administrator"
    };

    public UserAccessAuditService(IPermissionsService permissionsService)
    {
        _permissionsService = permissionsService;
    }

    /// <summary>
    /// Audits specific users' access across a list of sites by reusing <see cref="IPermissionsService"/>.
    /// Sites are scanned sequentially to respect SharePoint Online throttling constraints.
    /// If a target user has multiple permission levels on a site, each level generates a separate <see cref="UserAccessEntry"/>.
    /// </summary>
    /// <param name="sessionManager">Session manager for obtaining SharePoint contexts.</param>
    /// <param name="currentProfile">Current tenant profile (used for cloning with different site URLs).</param>
    /// <param name="targetUserLogins">Logins of users to audit.</param>
    /// <param name="sites">List of sites to audit.</param>
    /// <param name="options">Scan configuration options.</param>
    /// <param name="progress">Progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of access entries for the target users.</returns>
    public async Task<IReadOnlyList<UserAccessEntry>> AuditUsersAsync(
        ISessionManager sessionManager,
        TenantProfile currentProfile,
        IReadOnlyList<string> targetUserLogins,
        IReadOnlyList<SiteInfo> sites,
        ScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct,
        Func<string, CancellationToken, Task<bool>>? onAccessDenied = null)
    {
        // Logins are trimmed and lowercased to match case-insensitively; blank entries are dropped
        // and duplicates collapse.
        var targets = targetUserLogins
            .Select(l => l.Trim().ToLowerInvariant())
            .Where(l => l.Length > 0)
            .ToHashSet();

        if (targets.Count == 0)
            return Array.Empty<UserAccessEntry>();

        var allEntries = new List<UserAccessEntry>();

        // Sequential iteration: throttling constraint — no Parallel.ForEachAsync
        for (int i = 0; i < sites.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var site = sites[i];
            progress.Report(new OperationProgress(i, sites.Count,
                $"Scanning site {i + 1}/{sites.Count}: {site.Title}...", false));

            // Build a per-site profile by cloning the tenant profile but with the site URL
            var siteProfile = new TenantProfile
            {
                TenantUrl = site.Url,
                ClientId = currentProfile.ClientId,
                Name = site.Title
            };

            var siteCtx = await sessionManager.GetOrCreateContextAsync(siteProfile, ct);

            IReadOnlyList<PermissionEntry> permEntries;
            try
            {
                // Delegate to the existing IPermissionsService for full per-site scan
                permEntries = await _permissionsService.ScanSiteAsync(siteCtx, options, progress, ct);
            }
            catch (ServerUnauthorizedAccessException) when (onAccessDenied != null)
            {
                // 401 on this site: let the caller re-auth for the site and signal retry.
                // If not retried, the original exception propagates to the caller.
                if (!await onAccessDenied(site.Url, ct)) throw;
                siteCtx = await sessionManager.GetOrCreateContextAsync(siteProfile, ct);
                permEntries = await _permissionsService.ScanSiteAsync(siteCtx, options, progress, ct);
            }

            // Group rows name the group: its members are read from the site so that they match.
            permEntries = await ExpandGroupMembersAsync(siteCtx, permEntries, ct);

            // Transform PermissionEntry rows into UserAccessEntry for target users
            allEntries.AddRange(TransformEntries(permEntries, targets, site));

            permEntries = null!; // Hint GC for large site collections
        }

        progress.Report(new OperationProgress(sites.Count, sites.Count,
            $"Audit complete: {allEntries.Count} access entries found.", false));

        return allEntries;
    }

    /// <summary>
    /// Transforms raw <see cref="PermissionEntry"/> rows into <see cref="UserAccessEntry"/> records
    /// by filtering for the target users and splitting multi-value fields.
    /// PermissionEntry.UserLogins and Users use ';' as separator and are positionally aligned —
    /// when split, element i in each array corresponds to the same user.
    /// </summary>
    private static IEnumerable<UserAccessEntry> TransformEntries(
        IReadOnlyList<PermissionEntry> permEntries,
        HashSet<string> targets,
        SiteInfo site)
    {
        // Permission levels are shared by every user of an entry, so each matching user gets one
        // row per level.
        foreach (var entry in permEntries)
        {
            // UserLogins and Users are semicolon-separated and positionally aligned.
            // Every permission level of the entry is emitted for each matching user.
            var logins = entry.UserLogins.Split(';', StringSplitOptions.RemoveEmptyEntries);
            var names = entry.Users.Split(';', StringSplitOptions.RemoveEmptyEntries);
            var permLevels = entry.PermissionLevels.Split(';', StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < logins.Length; i++)
            {
                var login = logins[i].Trim();
                var loginLower = login.ToLowerInvariant();
                // Falls back to the login when the name list is shorter than the login list.
                var displayName = i < names.Length ? names[i].Trim() : login;

                // Match case-insensitively and without the claims prefix, e.g.
                // "i:0#.f|membership|bob@contoso.com" matches "bob@contoso.com"
                var matches = targets.Contains(StripClaimsPrefix(loginLower));

                if (!matches)
                    continue;

                var accessType = ClassifyAccessType(entry);

                // Each permission level generates its own UserAccessEntry row
                foreach (var perm in permLevels)
                {
                    var permName = perm.Trim();
                    if (string.IsNullOrEmpty(permName))
                        continue;

                    yield return new UserAccessEntry(
                        UserDisplayName: displayName,
                        UserLogin: StripClaimsPrefix(login),
                        SiteUrl: site.Url,
                        SiteTitle: site.Title,
                        ObjectType: entry.ObjectType,
                        ObjectTitle: entry.Title,
                        ObjectUrl: entry.Url,
                        PermissionLevel: permName,
                        AccessType: accessType,
                        GrantedThrough: entry.GrantedThrough,
                        IsHighPrivilege: HighPrivilegeLevels.Contains(permName),
                        IsExternalUser: PermissionEntryHelper.IsExternalUser(login),
                        TargetUrl: entry.TargetUrl,
                        TargetLabel: entry.TargetLabel,
                        SharingLinkType: entry.SharingLinkType
                    );
                }
            }
        }
    }

    /// <summary>
    /// A SharePoint-group row names the group, not its members: its Users and UserLogins are
    /// replaced by the group's members on the site (read once per group), positionally aligned.
    /// </summary>
    private static async Task<IReadOnlyList<PermissionEntry>> ExpandGroupMembersAsync(
        ClientContext ctx, IReadOnlyList<PermissionEntry> permEntries, CancellationToken ct)
    {
        var members = new Dictionary<string, (string Names, string Logins)>(StringComparer.OrdinalIgnoreCase);
        var expanded = new List<PermissionEntry>(permEntries.Count);
        foreach (var entry in permEntries)
        {
            if (entry.PrincipalType != "SharePointGroup")
            {
                expanded.Add(entry);
                continue;
            }
            if (!members.TryGetValue(entry.Users, out var m))
            {
                var users = ctx.Web.SiteGroups.GetByName(entry.Users).Users;
                ctx.Load(users, us => us.Include(u => u.Title, u => u.LoginName));
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, null, ct);
                m = (string.Join(";", users.Select(u => u.Title)), string.Join(";", users.Select(u => u.LoginName)));
                members[entry.Users] = m;
            }
            expanded.Add(entry with { Users = m.Names, UserLogins = m.Logins });
        }
        return expanded;
    }

    /// <summary>
    /// Removes a claims prefix (everything up to and including the last '|') from a login.
    /// </summary>
    private static string StripClaimsPrefix(string login)
    {
        var pipeIndex = login.LastIndexOf('|');
        if (pipeIndex < 0)
            return login;

        return login[(pipeIndex + 1)..];
    }

    /// <summary>
    /// Maps a permission entry to an <see cref="AccessType"/> classification.
    /// - Direct: unique role assignment granted directly to the user
    /// - Group: unique role assignment received through a SharePoint group
    /// - Inherited: no unique role assignments (inherits from site or parent list)
    /// </summary>
    private static AccessType ClassifyAccessType(PermissionEntry entry)
    {
        if (!entry.HasUniquePermissions)
            return AccessType.Inherited;

        // A unique entry is classed as Group only when GrantedThrough starts with "SharePoint
        // Group:"; everything else unique counts as Direct.
        if (entry.GrantedThrough.StartsWith("SharePoint Group:", StringComparison.OrdinalIgnoreCase))
            return AccessType.Group;

        return AccessType.Direct;
    }
}
