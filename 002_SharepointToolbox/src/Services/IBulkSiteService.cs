using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Bulk site creation through the tenant context the view model connects (the root site, not
/// the -admin host): communication-site URLs are built on that context's host.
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
