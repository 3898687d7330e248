namespace SharepointToolbox.Core.Models;

/// <summary>
/// Per-file outcome of a version-cleanup run. <see cref="VersionsBefore"/> is
/// captured BEFORE any deletion.
///
/// Identification fields: <see cref="SiteUrl"/>,
/// <see cref="Library"/> and <see cref="FileServerRelativeUrl"/> together
/// uniquely identify the file. <see cref="FileName"/> mirrors the best-
/// effort human-readable filename.
/// </summary>
public class VersionCleanupResult
{
    /// <summary>SharePoint site URL the file lives on.</summary>
    public string SiteUrl { get; init; } = string.Empty;

    /// <summary>Document-library Title (list Title).</summary>
    public string Library { get; init; } = string.Empty;

    /// <summary>
    /// Server-relative URL of the file, e.g. <c>/sites/team/Shared Documents/Q4.xlsx</c>.
    /// Unique identifier for the file within the tenant when combined with <see cref="SiteUrl"/>.
    /// </summary>
    public string FileServerRelativeUrl { get; init; } = string.Empty;

    /// <summary>
    /// Human-readable filename, e.g. <c>Q4.xlsx</c>.
    /// </summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// Versions the file had BEFORE any deletion (= surviving + deleted).
    /// </summary>
    public int VersionsBefore { get; init; }

    /// <summary>Count actually removed from the file's version history.</summary>
    public int VersionsDeleted { get; init; }

    /// <summary>
    /// Versions remaining after cleanup.
    /// </summary>
    public int VersionsRemaining { get; init; }

    /// <summary>
    /// Total bytes returned to the tenant quota by the deletions.
    /// </summary>
    public long BytesFreed { get; init; }

    /// <summary>
    /// Null on success; otherwise a single-line operator-friendly message
    /// (e.g. "throttled", "site not found", "403 forbidden").
    /// </summary>
    public string? Error { get; init; }
}
