using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Collects storage metrics from a SharePoint site.
/// </summary>
public interface IStorageService
{
    /// <summary>
    /// Collects storage metrics for the site and returns a tree of nodes.
    /// </summary>
    /// <param name="ctx">Authenticated site-level ClientContext.</param>
    /// <param name="options">Scan configuration.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<StorageNode>> CollectStorageAsync(
        ClientContext ctx,
        StorageScanOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);

    /// <summary>
    /// Collects per-file-type storage metrics.
    /// </summary>
    /// <param name="ctx">Authenticated site-level ClientContext.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<FileTypeMetric>> CollectFileTypeMetricsAsync(
        ClientContext ctx,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);

    /// <summary>
    /// Fills in storage values for nodes that reported zero.
    /// </summary>
    /// <param name="ctx">Authenticated site-level ClientContext.</param>
    /// <param name="nodes">Nodes to process.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task BackfillZeroNodesAsync(
        ClientContext ctx,
        IReadOnlyList<StorageNode> nodes,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);

    /// <summary>
    /// Returns the site's storage usage in bytes.
    /// </summary>
    /// <param name="ctx">Authenticated site-level ClientContext.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<long> GetSiteUsageStorageBytesAsync(
        ClientContext ctx,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);
}
