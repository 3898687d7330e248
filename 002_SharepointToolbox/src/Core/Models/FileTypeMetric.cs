/*
 * Per-extension byte total and file count.
 */
namespace SharepointToolbox.Core.Models;

public record FileTypeMetric(
    string Extension,
    long TotalSizeBytes,
    int FileCount)
{
    /// <summary>
    /// '.pdf' shows as 'PDF'; empty shows 'No Extension'.
    /// </summary>
    public string DisplayLabel =>
        string.IsNullOrEmpty(Extension) ? "No Extension" : Extension.TrimStart('.').ToUpperInvariant();
}
