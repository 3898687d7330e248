using System.Text.RegularExpressions;

namespace SharepointToolbox.Core.Helpers;

/// <summary>
/// Classification for SharePoint system groups returned by
/// <c>_api/web/SiteGroups</c>. SharePoint surfaces permissions granted
/// via direct links and scoped sharing with a GUID in the group title.
/// </summary>
public enum SystemGroupKind
{
    /// <summary>
    /// Title does not match any known system-group pattern.
    /// </summary>
    None,

    /// <summary>
    /// Bare <c>"Limited Access System Group"</c>.
    /// </summary>
    LimitedAccessBare,

    /// <summary>
    /// <c>"Limited Access System Group For Web {guid}"</c>. The inner
    /// GUID is the web's id.
    /// </summary>
    LimitedAccessWeb,

    /// <summary>
    /// <c>"Limited Access System Group For List {guid}"</c>. The inner
    /// GUID is the list's id.
    /// </summary>
    LimitedAccessList,

    /// <summary>
    /// <c>"SharingLinks.{itemGuid}.{type}.{shareGuid}"</c>. The middle
    /// identifier is the list-item UniqueId.
    /// </summary>
    SharingLink
}

/// <summary>
/// Result of <see cref="PermissionEntryHelper.Classify"/>. Carries the
/// kind plus the per-kind ids parsed from the raw title.
/// </summary>
public readonly record struct SystemGroupClassification(
    SystemGroupKind Kind,
    Guid? WebId = null,
    Guid? ListId = null,
    Guid? ItemUniqueId = null,
    string? LinkType = null,
    Guid? ShareId = null);

/// <summary>
/// Pure static helpers for filtering SharePoint system-internal
/// artifacts out of permission result sets.
/// </summary>
public static class PermissionEntryHelper
{
    /// <summary>
    /// AAD guest accounts always carry the literal substring
    /// <c>#EXT#</c> in their login name. Case-insensitive match.
    /// </summary>
    public static bool IsExternalUser(string loginName)
        => loginName.Contains("#EXT#", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops <c>"Limited Access"</c> from a permission-level list.
    /// SharePoint emits this with many role assignments as a
    /// "no actual permission at this scope" marker.
    /// </summary>
    public static IReadOnlyList<string> FilterPermissionLevels(IEnumerable<string> levels)
        => levels.Where(l => !string.Equals(l, "Limited Access", StringComparison.OrdinalIgnoreCase))
                 .ToList();

    /// <summary>
    /// True when the group title is the bare system-internal
    /// <c>"Limited Access System Group"</c>. Case-insensitive exact match.
    /// </summary>
    public static bool IsBareLimitedAccessSystemGroup(string name)
        => name.Equals("Limited Access System Group",
                       StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for the groups SharePoint creates behind sharing links (<c>SharingLinks.</c>
    /// prefix) and for the bare <c>"Limited Access System Group"</c>. Case-insensitive.
    /// </summary>
    public static bool IsSharingLinksGroup(string name)
        => name.StartsWith("SharingLinks.", StringComparison.OrdinalIgnoreCase)
           || IsBareLimitedAccessSystemGroup(name);

    /// <summary>
    /// Classify a SharePoint system-group title into one of four kinds
    /// and parse out the GUIDs it carries. Pure function — no IO, no
    /// logging, no SharePoint context.
    /// </summary>
    public static SystemGroupClassification Classify(string? groupTitle)
    {
        // Null, empty and whitespace-only titles are all treated as not being system groups.
        if (string.IsNullOrWhiteSpace(groupTitle))
            return new SystemGroupClassification(SystemGroupKind.None);

        // Trimming first lets the exact bare-name match and the anchored regexes accept titles
        // with surrounding spaces.
        var trimmed = groupTitle.Trim();

        if (IsBareLimitedAccessSystemGroup(trimmed))
            return new SystemGroupClassification(SystemGroupKind.LimitedAccessBare);

        // Each pattern requires a 36-character id, and Guid.TryParse must also accept it, so
        // malformed ids fall through to the next check.
        var webMatch = LimitedAccessWebRegex.Match(trimmed);
        if (webMatch.Success
            && Guid.TryParse(webMatch.Groups["id"].Value, out var webId))
        {
            return new SystemGroupClassification(SystemGroupKind.LimitedAccessWeb, WebId: webId);
        }

        var listMatch = LimitedAccessListRegex.Match(trimmed);
        if (listMatch.Success
            && Guid.TryParse(listMatch.Groups["id"].Value, out var listId))
        {
            return new SystemGroupClassification(SystemGroupKind.LimitedAccessList, ListId: listId);
        }

        // Both the item and share ids must parse as GUIDs or the title is classified as None.
        var sharingMatch = SharingLinkRegex.Match(trimmed);
        if (sharingMatch.Success
            && Guid.TryParse(sharingMatch.Groups["item"].Value, out var itemGuid)
            && Guid.TryParse(sharingMatch.Groups["share"].Value, out var shareGuid))
        {
            // The type segment is taken as written; any run of characters without a dot is
            // accepted.
            return new SystemGroupClassification(
                SystemGroupKind.SharingLink,
                ItemUniqueId: itemGuid,
                LinkType: sharingMatch.Groups["type"].Value,
                ShareId: shareGuid);
        }

        // A title that only resembles a system group, such as one with extra text, ends up here.
        return new SystemGroupClassification(SystemGroupKind.None);
    }

    // Compiled once, reused across every Classify call. The bounded
    // {36} repetition keeps the regexes ReDoS-safe for any input length.
    private static readonly Regex LimitedAccessWebRegex = new(
        @"^Limited Access System Group For Web\s+(?<id>[0-9a-fA-F-]{36})\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Unlike the web pattern's surroundings, no leading whitespace is allowed before the fixed
    /// text; the earlier trim is what makes this safe.
    /// </summary>
    private static readonly Regex LimitedAccessListRegex = new(
        @"^Limited Access System Group For List\s+(?<id>[0-9a-fA-F-]{36})\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Only trailing whitespace is tolerated after the share id, and the type segment cannot
    /// contain a dot.
    /// </summary>
    private static readonly Regex SharingLinkRegex = new(
        @"^SharingLinks\.(?<item>[0-9a-fA-F-]{36})\.(?<type>[^.]+)\.(?<share>[0-9a-fA-F-]{36})\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
