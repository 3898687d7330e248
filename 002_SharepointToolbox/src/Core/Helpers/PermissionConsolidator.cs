using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Core.Helpers;

/// <summary>
/// Pure, stateless helper that collapses duplicate <see cref="UserAccessEntry"/>
/// rows emitted by the per-location report walk into single
/// <see cref="ConsolidatedPermissionEntry"/> rows.
/// </summary>
/// <remarks>
/// Production tenants can emit many duplicate rows per (User, Role) pair
/// when the same underlying SharePoint group grants a permission at many
/// scopes — the breadth walk visits the group once per location, then
/// emits one entry per location.
///
/// <para>
/// <b>Grouping key:</b>
/// <c>{UserLogin.ToLower()}|{PermissionLevel.ToLower()}|{AccessType}|{GrantedThrough.ToLower()}</c>.
/// Pipe separator (rather than <c>:</c> or <c>;</c>) because group-title
/// hints like <c>"SharePoint System Group: Site Members"</c> include colons.
/// </para>
/// </remarks>
public static class PermissionConsolidator
{
    /// <summary>
    /// Group an entries list by (user, role, accessType, grantedThrough) and
    /// emit one consolidated row per group with a populated locations list.
    /// Output is sorted by user then role for stable UI display + export
    /// ordering.
    /// </summary>
    public static IReadOnlyList<ConsolidatedPermissionEntry> Consolidate(
        IReadOnlyList<UserAccessEntry> entries)
    {
        if (entries.Count == 0)
            return Array.Empty<ConsolidatedPermissionEntry>();

        // Entries with equal keys merge even when their display names or flags differ; the first
        // entry's values win.
        return entries
            .GroupBy(e => MakeKey(e))
            .Select(g =>
            {
                var first = g.First();
                // Every location of the group is kept, in input order, including duplicates of the
                // same location.
                var locations = g
                    .Select(e => new LocationInfo(
                        e.SiteUrl, e.SiteTitle,
                        e.ObjectTitle, e.ObjectUrl, e.ObjectType))
                    .ToList();
                return new ConsolidatedPermissionEntry(
                    first.UserDisplayName,
                    first.UserLogin,
                    first.PermissionLevel,
                    first.AccessType,
                    first.GrantedThrough,
                    first.IsHighPrivilege,
                    first.IsExternalUser,
                    locations,
                    first.TargetUrl,
                    first.TargetLabel,
                    first.SharingLinkType);
            })
            .OrderBy(c => c.UserLogin)
            .ThenBy(c => c.PermissionLevel)
            .ToList();
    }

    /// <summary>
    /// Case is ignored for login, role and grant path, but AccessType keeps its enum name as
    /// written.
    /// </summary>
    internal static string MakeKey(UserAccessEntry entry) =>
        string.Join("|",
            entry.UserLogin.ToLowerInvariant(),
            entry.PermissionLevel.ToLowerInvariant(),
            entry.AccessType.ToString(),
            entry.GrantedThrough.ToLowerInvariant());
}
