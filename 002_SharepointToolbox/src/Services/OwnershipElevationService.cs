using Microsoft.SharePoint.Client;
using Microsoft.Online.SharePoint.TenantAdministration;

namespace SharepointToolbox.Services;

/// <summary>
/// Implements site-collection-admin elevation via the SharePoint tenant admin API.
/// Uses Tenant.SetSiteAdmin + ExecuteQueryAsync().
/// </summary>
public class OwnershipElevationService : IOwnershipElevationService
{
    /// <summary>
    /// Adds the specified login as a site-collection admin for the target site.
    /// When no login is given, the current user of the tenant admin context is used.
    /// </summary>
    public async Task ElevateAsync(
        ClientContext tenantAdminCtx,
        string siteUrl,
        string loginName,
        CancellationToken ct)
    {
        // Resolve login name from the authenticated tenant admin context if not provided
        if (string.IsNullOrWhiteSpace(loginName))
        {
            // An empty or whitespace login falls back to the caller of the admin context, which
            // costs one extra round trip.
            tenantAdminCtx.Load(tenantAdminCtx.Web.CurrentUser, u => u.LoginName);
            await tenantAdminCtx.ExecuteQueryAsync();
            loginName = tenantAdminCtx.Web.CurrentUser.LoginName;
        }

        // SetSiteAdmin is only queued on the context, and nothing reaches the server until the
        // ExecuteQueryAsync below runs.
        var tenant = new Tenant(tenantAdminCtx);
        tenant.SetSiteAdmin(siteUrl, loginName, isSiteAdmin: true);
        await tenantAdminCtx.ExecuteQueryAsync();
    }
}
