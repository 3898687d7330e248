using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Service for creating folder structures in a SharePoint Document Library from CSV row data.
/// </summary>
public interface IFolderStructureService
{
    /// <summary>
    /// Creates the folder path for each row. Supports cooperative
    /// cancellation via <see cref="CancellationToken"/>.
    /// </summary>
    /// <param name="ctx">Tenant ClientContext (already authenticated).</param>
    /// <param name="libraryTitle">Root library title (e.g. "Documents").</param>
    /// <param name="rows">Validated folder rows to create.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<BulkOperationSummary<string>> CreateFoldersAsync(
        ClientContext ctx,
        string libraryTitle,
        IReadOnlyList<FolderStructureRow> rows,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);
}
