using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Audits which sites and permission levels each specified user account has.
/// </summary>
public interface IUserAccessAuditService
{
    /// <param name="onAccessDenied">
    /// Optional callback invoked when access to a target site is denied.
    /// </param>
    Task<IReadOnlyList<UserAccessEntry>> AuditUsersAsync(
        ISessionManager sessionManager,
        TenantProfile currentProfile,
        IReadOnlyList<string> targetUserLogins,
        IReadOnlyList<SiteInfo> sites,
        ScanOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken ct,
        Func<string, CancellationToken, Task<bool>>? onAccessDenied = null);
}
