using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Core.Helpers;

/// <summary>
/// Static mapping of SharePoint permission level names to business-friendly labels and risk bands.
/// </summary>
public static class PermissionLevelMapping
{
    /// <summary>
    /// Lookups ignore case, so "full control" and "Full Control" resolve to the same entry.
    /// </summary>
    private static readonly Dictionary<string, MappingResult> Mappings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Full Control"] = new("Full control (can manage everything)", RiskLevel.High),
        ["Site Collection Administrator"] = new("Site collection admin (full control)", RiskLevel.High),
        ["Contribute"] = new("Can edit files and list items", RiskLevel.Medium),
        ["Edit"] = new("Can edit files, lists, and pages", RiskLevel.Medium),
        ["Design"] = new("Can edit pages and use design tools", RiskLevel.Medium),
        ["Approve"] = new("Can approve content and list items", RiskLevel.Medium),
        ["Manage Hierarchy"] = new("Can create sites and manage pages", RiskLevel.Medium),
        ["Read"] = new("Can view files and pages", RiskLevel.Low),
        ["Restricted Read"] = new("Can view pages only (no download)", RiskLevel.Low),
        ["View Only"] = new("Can view files in browser only", RiskLevel.ReadOnly),
        ["Restricted View"] = new("Restricted view access", RiskLevel.ReadOnly)
    };

    /// <summary>
    /// Get the business-friendly label and risk level for a permission level name.
    /// </summary>
    public static MappingResult GetMapping(string roleName)
    {
        // Blank input is returned unchanged as the label with a Low rating.
        if (string.IsNullOrWhiteSpace(roleName))
            return new MappingResult(roleName, RiskLevel.Low);

        // Unknown level names keep their trimmed text as the label and are rated Medium.
        return Mappings.TryGetValue(roleName.Trim(), out var result)
            ? result
            : new MappingResult(roleName.Trim(), RiskLevel.Medium);
    }

    /// <summary>
    /// Parse semicolon-separated permission levels. Return mapped results.
    /// </summary>
    public static IReadOnlyList<MappingResult> GetMappings(string permissionLevels)
    {
        if (string.IsNullOrWhiteSpace(permissionLevels))
            return Array.Empty<MappingResult>();

        // Empty and whitespace-only segments are dropped, so "Read;;Edit" yields two results.
        return permissionLevels
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(GetMapping)
            .ToList();
    }

    /// <summary>
    /// Get the highest risk level from semicolon-separated permission levels.
    /// </summary>
    public static RiskLevel GetHighestRisk(string permissionLevels)
    {
        var mappings = GetMappings(permissionLevels);
        // An empty or blank list counts as Low rather than failing in Min.
        if (mappings.Count == 0)
            return RiskLevel.Low;

        // Min picks the highest risk only if RiskLevel values are declared from highest to lowest,
        // with High smallest.
        return mappings.Min(m => m.RiskLevel);
    }

    /// <summary>
    /// Get simplified labels for semicolon-separated permission levels.
    /// </summary>
    public static string GetSimplifiedLabels(string permissionLevels)
    {
        var mappings = GetMappings(permissionLevels);
        // Labels keep the input order and repeated levels are not removed.
        return string.Join("; ", mappings.Select(m => m.Label));
    }

    public record MappingResult(string Label, RiskLevel RiskLevel);
}
