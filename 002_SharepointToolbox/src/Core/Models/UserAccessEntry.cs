namespace SharepointToolbox.Core.Models;

/// <summary>
/// One row per user, object and grant path; a user reached through two groups yields two rows.
/// </summary>
public record UserAccessEntry(
    string UserDisplayName,
    string UserLogin,
    string SiteUrl,
    string SiteTitle,
    string ObjectType,      // "Site", "List", "Folder", "File"
    string ObjectTitle,
    string ObjectUrl,
    string PermissionLevel,
    AccessType AccessType,
    string GrantedThrough,  // group name or "Direct Permission"
    bool IsHighPrivilege,
    bool IsExternalUser,
    string? TargetUrl = null,    // the scanned object URL
    string? TargetLabel = null,  // short human label for the target
    // Link type label for Sharing rows; null for other rows.
    string? SharingLinkType = null
);
