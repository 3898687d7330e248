/*
 * Carries one user's display name, user principal name and mail address as three strings.
 */
namespace SharepointToolbox.Services;

public record GraphUserResult(string DisplayName, string UserPrincipalName, string Mail);
