namespace SharepointToolbox.Core.Models;

/// <summary>
/// Metadata fields are nullable so an unset value stays distinct from zero.
/// </summary>
public class DuplicateItem
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Library { get; set; } = string.Empty;
    public string SiteUrl { get; set; } = string.Empty;
    public string SiteTitle { get; set; } = string.Empty;

    /// <summary>File size in bytes.</summary>
    public long? SizeBytes { get; set; }

    /// <summary>Created timestamp.</summary>
    public DateTime? Created { get; set; }

    /// <summary>Modified timestamp.</summary>
    public DateTime? Modified { get; set; }

    /// <summary>Count of sub-folders directly under this folder.</summary>
    public int? FolderCount { get; set; }

    /// <summary>Count of files directly under this folder.</summary>
    public int? FileCount { get; set; }
}
