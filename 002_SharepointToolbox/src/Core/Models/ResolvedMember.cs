namespace SharepointToolbox.Core.Models;

/// <summary>A resolved Azure AD user or group.</summary>
public record ResolvedMember(string DisplayName, string Login);
