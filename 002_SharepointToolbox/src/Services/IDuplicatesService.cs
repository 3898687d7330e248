using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Scans a SharePoint document library for file duplicates.
/// </summary>
public interface IDuplicatesService
{
    /// <summary>
    /// Scans the specified library for duplicate files.
    /// </summary>
    Task<IReadOnlyList<DuplicateGroup>> ScanDuplicatesAsync(
        ClientContext ctx,
        DuplicateScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct);
}
