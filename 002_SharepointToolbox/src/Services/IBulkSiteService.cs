using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Bulk site creation through an admin context.
/// </summary>
public interface IBulkSiteService
{
    /// <summary>
    /// Creates one SharePoint site per row. The outcome per row is
    /// returned in a BulkOperationSummary.
    /// </summary>
    Task<BulkOperationSummary<BulkSiteRow>> CreateSitesAsync(
        ClientContext adminCtx,
        IReadOnlyList<BulkSiteRow> rows,
        IProgress<OperationProgress> progress,
        CancellationToken ct);
}
