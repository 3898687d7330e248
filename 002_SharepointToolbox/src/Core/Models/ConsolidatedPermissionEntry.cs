namespace SharepointToolbox.Core.Models;

/// <summary>
/// Represents a consolidated permission entry for a user across multiple locations.
/// </summary>
public record ConsolidatedPermissionEntry(
    string UserDisplayName,
    string UserLogin,
    string PermissionLevel,
    AccessType AccessType,
    string GrantedThrough,
    bool IsHighPrivilege,
    bool IsExternalUser,
    IReadOnlyList<LocationInfo> Locations,
    string? TargetUrl = null,
    string? TargetLabel = null,
    string? SharingLinkType = null)
{
    /// <summary>
    /// Derived from Locations on every read, so it always matches the list and cannot be set
    /// independently.
    /// </summary>
    public int LocationCount => Locations.Count;
}
