using SharepointToolbox.Core.Helpers;

namespace SharepointToolbox.Core.Models;

/// <summary>
/// Immutable wrapper over a <see cref="PermissionEntry"/> that adds pre-computed SharePoint
/// permission level mappings. Read-only at the ViewModel surface.
/// </summary>
public class SimplifiedPermissionEntry
{
    /// <summary>Access to the underlying entry.</summary>
    public PermissionEntry Inner { get; }

    /// <summary>
    /// Simplified labels derived from PermissionLevels.
    /// </summary>
    public string SimplifiedLabels { get; }

    /// <summary>Highest risk across all permission levels in this entry.</summary>
    public RiskLevel RiskLevel { get; }

    /// <summary>Per-atom mappings.</summary>
    public IReadOnlyList<PermissionLevelMapping.MappingResult> Mappings { get; }

    // Expose pass-through props so the view/viewmodel bind without .Inner chains.
    public string ObjectType => Inner.ObjectType;
    /// <summary>
    /// These properties read through to Inner on every access and are not snapshots.
    /// </summary>
    public string Title => Inner.Title;
    public string Url => Inner.Url;
    public bool HasUniquePermissions => Inner.HasUniquePermissions;
    public string Users => Inner.Users;
    public string UserLogins => Inner.UserLogins;
    public string PermissionLevels => Inner.PermissionLevels;
    public string GrantedThrough => Inner.GrantedThrough;
    public string PrincipalType => Inner.PrincipalType;
    public string TargetUrl => Inner.TargetUrl;
    public string TargetLabel => Inner.TargetLabel;
    public string SharingLinkType => Inner.SharingLinkType;

    /// <summary>
    /// The three derived values are computed once here from the same PermissionLevels string, so
    /// they stay consistent and later changes to the wrapped entry are not reflected.
    /// </summary>
    public SimplifiedPermissionEntry(PermissionEntry entry)
    {
        Inner = entry;
        // Mappings keeps the per-level results, while the next two lines reduce them to one label
        // string and one risk value.
        Mappings = PermissionLevelMapping.GetMappings(entry.PermissionLevels);
        SimplifiedLabels = PermissionLevelMapping.GetSimplifiedLabels(entry.PermissionLevels);
        // RiskLevel is the single highest value across all levels, so one risky level marks the
        // whole entry.
        RiskLevel = PermissionLevelMapping.GetHighestRisk(entry.PermissionLevels);
    }

    /// <summary>Convenience factory: wraps a batch.</summary>
    public static IReadOnlyList<SimplifiedPermissionEntry> WrapAll(
        IEnumerable<PermissionEntry> entries) =>
        entries.Select(e => new SimplifiedPermissionEntry(e)).ToList();
}
