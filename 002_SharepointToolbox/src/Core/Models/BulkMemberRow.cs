/*
 * CSV row for adding one member to a group; CsvHelper binds each property by its exact header
 * name, and missing values default to empty.
 */
using CsvHelper.Configuration.Attributes;

namespace SharepointToolbox.Core.Models;

/// <summary>Typed CSV row for bulk member addition.</summary>
public class BulkMemberRow
{
    [Name("GroupName")] public string GroupName { get; set; } = string.Empty;
    [Name("GroupUrl")] public string GroupUrl { get; set; } = string.Empty;
    [Name("Email")] public string Email { get; set; } = string.Empty;
    [Name("Role")] public string Role { get; set; } = string.Empty;
}
