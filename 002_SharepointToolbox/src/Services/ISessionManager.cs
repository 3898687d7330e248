using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Manages authenticated ClientContext instances per tenant.
/// </summary>
public interface ISessionManager
{
    /// <summary>
    /// Returns cached ClientContext for the given tenant, or initiates auth if none exists.
    /// </summary>
    Task<ClientContext> GetOrCreateContextAsync(TenantProfile profile, CancellationToken ct = default);

    /// <summary>
    /// Clears the session for the given tenant URL.
    /// </summary>
    Task ClearSessionAsync(string tenantUrl);

    /// <summary>True if a valid context is cached for the given tenant.</summary>
    bool IsAuthenticated(string tenantUrl);
}
