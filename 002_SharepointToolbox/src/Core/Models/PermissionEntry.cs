namespace SharepointToolbox.Core.Models;

/// <summary>
/// Represents a single permission entry for a SharePoint object.
/// </summary>
/// <param name="ObjectType">Type of object.</param>
/// <param name="Title">Display title of the object.</param>
/// <param name="Url">URL of the object.</param>
/// <param name="HasUniquePermissions">True if the object has unique (non-inherited) permissions.</param>
/// <param name="Users">User display names having access.</param>
/// <param name="PermissionLevels">Permission level names.</param>
public record PermissionEntry(
    string ObjectType,
    string Title,
    string Url,
    bool HasUniquePermissions,
    string Users,
    string UserLogins,
    string PermissionLevels,
    string GrantedThrough,
    string PrincipalType,
    bool WasAutoElevated = false,
    string? TargetUrl = null,
    string? TargetLabel = null,
    string? SharingLinkType = null
);
