namespace SharepointToolbox.Core.Models;

/// <summary>
/// Data model for a user returned by Microsoft Graph directory search.
/// </summary>
public record GraphDirectoryUser(
    string DisplayName,
    string UserPrincipalName,
    string Mail,
    string? Department,
    string? JobTitle,
    string UserType  // "Member" or "Guest"
);
