/*
 * CSV row describing one site to create; CsvHelper binds each property by exact header name,
 * missing values default to empty, and Owners and Members arrive as single raw strings.
 */
using CsvHelper.Configuration.Attributes;

namespace SharepointToolbox.Core.Models;

/// <summary>Typed CSV row for bulk site creation.</summary>
public class BulkSiteRow
{
    [Name("Name")] public string Name { get; set; } = string.Empty;
    [Name("Alias")] public string Alias { get; set; } = string.Empty;
    [Name("Type")] public string Type { get; set; } = string.Empty;
    [Name("Template")] public string Template { get; set; } = string.Empty;
    [Name("Owners")] public string Owners { get; set; } = string.Empty;
    [Name("Members")] public string Members { get; set; } = string.Empty;
}
