using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services
{
    public interface IAppRegistrationService
    {
        /// <summary>
        /// Checks whether the signed-in user is a global admin for this tenant.
        /// </summary>
        Task<bool> IsGlobalAdminAsync(string clientId, string tenantUrl, CancellationToken ct);
        /// <summary>
        /// Registers the app in the tenant and returns the result of registration.
        /// </summary>
        Task<AppRegistrationResult> RegisterAsync(string clientId, string tenantUrl, string tenantDisplayName, CancellationToken ct);
        Task RemoveAsync(string clientId, string tenantUrl, string appId, CancellationToken ct);

        /// <summary>
        /// Removes the MSAL user-token cache for this (clientId, tenantUrl) pair.
        /// </summary>
        Task ClearMsalSessionAsync(string clientId, string tenantUrl);
    }
}
