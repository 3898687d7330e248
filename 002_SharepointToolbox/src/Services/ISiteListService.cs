using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Enumerates all site collections accessible in the authenticated SharePoint tenant.
/// </summary>
public interface ISiteListService
{
    /// <summary>
    /// Retrieves all site collections the authenticated user has access to.
    /// </summary>
    /// <param name="profile">Tenant profile (URL + client ID) used to authenticate.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<SiteInfo>> GetSitesAsync(
        TenantProfile profile,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);
}
