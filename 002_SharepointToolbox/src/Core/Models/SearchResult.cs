/*
 * Holds one search hit. String fields start empty rather than null, so bindings never see null
 * text.
 */
namespace SharepointToolbox.Core.Models;

public class SearchResult
{
    public string Title { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string FileExtension { get; set; } = string.Empty;

    /// <summary>Machine-readable author login / UPN.</summary>
    public string Author { get; set; } = string.Empty;

    /// <summary>Machine-readable last-modifier login / UPN.</summary>
    public string ModifiedBy { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so a missing date stays distinct from DateTime.MinValue.
    /// </summary>
    public DateTime? Created { get; set; }
    public DateTime? LastModified { get; set; }

    /// <summary>File size in bytes.</summary>
    public long SizeBytes { get; set; }
}
