using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Scans SharePoint sites to enumerate file and folder permissions.
/// </summary>
public interface IPermissionsService
{
    /// <summary>
    /// Performs the Site > Library > Folder > File permission walk
    /// using the settings in <see cref="ScanOptions"/>.
    /// </summary>
    Task<IReadOnlyList<PermissionEntry>> ScanSiteAsync(
        ClientContext ctx,
        ScanOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct);
}
