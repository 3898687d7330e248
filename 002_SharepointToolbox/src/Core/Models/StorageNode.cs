namespace SharepointToolbox.Core.Models;

public class StorageNode
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string SiteTitle { get; set; } = string.Empty;
    public string Library { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }            // sum of live file bytes + version bytes
    public long FileStreamSizeBytes { get; set; }        // sum of live FileStream bytes
    /// <summary>
    /// Clamped at zero so a node whose stream total exceeds its total reports no version bytes;
    /// e.g. 500 total and 300 stream gives 200.
    /// </summary>
    public long VersionSizeBytes => Math.Max(0L, TotalSizeBytes - FileStreamSizeBytes);
    public long TotalFileCount { get; set; }
    public DateTime? LastModified { get; set; }
    public int IndentLevel { get; set; }  // 0=library/list, 1=top folder, 2=subfolder
    /// <summary>
    /// Child nodes sit one indent level deeper; starts empty, never null.
    /// </summary>
    public List<StorageNode> Children { get; set; } = [];
    public StorageNodeKind Kind { get; set; }
}
