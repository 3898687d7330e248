using Microsoft.SharePoint.Client;

namespace SharepointToolbox.Services;

/// <summary>
/// Elevates Site Collection Administrator rights so the admin account can enumerate
/// all items and folders on a site during a permissions scan.
/// </summary>
public interface IOwnershipElevationService
{
    /// <summary>
    /// Adds <paramref name="loginName"/> as SCA on the site at <paramref name="siteUrl"/>.
    /// </summary>
    /// <param name="tenantAdminCtx">Authenticated SharePoint admin ClientContext.</param>
    /// <param name="siteUrl">Full site URL (e.g. <c>https://contoso.sharepoint.com/sites/HR</c>).</param>
    /// <param name="loginName">UPN or CSOM login name (e.g. <c>admin@contoso.onmicrosoft.com</c>).</param>
    Task ElevateAsync(ClientContext tenantAdminCtx, string siteUrl, string loginName, CancellationToken ct);
}
