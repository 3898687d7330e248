using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Service for transferring files from a source SharePoint folder to a destination library.
/// Supports cooperative cancellation via <see cref="CancellationToken"/>.
/// </summary>
public interface IFileTransferService
{
    /// <summary>
    /// Transfers files from the source folder to the destination library.
    /// </summary>
    /// <param name="sourceCtx">
    /// Source tenant ClientContext. May be the same reference as <paramref name="destCtx"/>
    /// for same-tenant transfers.
    /// </param>
    /// <param name="destCtx">Destination tenant ClientContext.</param>
    /// <param name="job">Transfer configuration.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<BulkOperationSummary<string>> TransferAsync(
        ClientContext sourceCtx,
        ClientContext destCtx,
        TransferJob job,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);
}
