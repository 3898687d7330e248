using SharepointToolbox.Core.Helpers;

namespace SharepointToolbox.Core.Models;

/// <summary>One built-in SharePoint system group target, paired with its classified kind, label, URL
/// and an optional link type.</summary>
public record SystemGroupTarget(SystemGroupKind Kind, string Label, string Url, string? LinkType = null);
