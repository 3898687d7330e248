using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Identity.Client;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;
using GraphClientFactory = SharepointToolbox.Infrastructure.Auth.GraphClientFactory;

namespace SharepointToolbox.Services;

/// <summary>
/// Implements IAppRegistrationService using MS Graph SDK v5.
/// All Graph calls delegate to BaseGraphServiceClient methods — no raw HttpClient.
/// </summary>
public class AppRegistrationService : IAppRegistrationService
{
    /// <summary>
    /// Compared case-insensitively against each directory role's RoleTemplateId in
    /// IsGlobalAdminAsync.
    /// </summary>
    private const string GlobalAdminTemplateId = "62e90394-69f5-4237-9190-012177145e10";
    private const string GraphAppId = "00000003-0000-0000-c000-000000000000";
    private const string SharePointAppId = "00000003-0000-0ff1-ce00-000000000000";

    // Graph delegated-permission scope strings — used by GraphClientFactory.CreateClientAsync(...).
    private static readonly string[] RegistrationScopes = {
        "https://graph.microsoft.com/Application.ReadWrite.All",
        "https://graph.microsoft.com/DelegatedPermissionGrant.ReadWrite.All",
        "https://graph.microsoft.com/Directory.Read.All",
    };

    private readonly GraphClientFactory _graphFactory;
    private readonly MsalClientFactory _msalFactory;
    private readonly ISessionManager _sessionManager;
    private readonly ILogger<AppRegistrationService> _logger;

    public AppRegistrationService(
        GraphClientFactory graphFactory,
        MsalClientFactory msalFactory,
        ISessionManager sessionManager,
        ILogger<AppRegistrationService> logger)
    {
        _graphFactory = graphFactory;
        _msalFactory = msalFactory;
        _sessionManager = sessionManager;
        _logger = logger;
    }

    public async Task<bool> IsGlobalAdminAsync(string clientId, string tenantUrl, CancellationToken ct)
    {
        var tenantId = ResolveTenantId(tenantUrl);
        var graph = await _graphFactory.CreateClientAsync(clientId, tenantId, RegistrationScopes, ct);

        // Transitive membership also includes roles held through groups; only DirectoryRole
        // entries are considered below.
        var result = await graph.Me.TransitiveMemberOf.GetAsync(cancellationToken: ct);
        // A null response or a null Value list yields false rather than throwing.
        return result?.Value?.OfType<DirectoryRole>().Any(r =>
            string.Equals(r.RoleTemplateId, GlobalAdminTemplateId, StringComparison.OrdinalIgnoreCase)) ?? false;
    }

    public async Task<AppRegistrationResult> RegisterAsync(
        string clientId, string tenantUrl, string tenantDisplayName, CancellationToken ct)
    {
        var tenantId = ResolveTenantId(tenantUrl);
        // Declared outside the try so the catch blocks can hand it to RollbackAsync. It stays null
        // until creation succeeds, and then rollback does nothing.
        Microsoft.Graph.Models.Application? createdApp = null;

        try
        {
            // Step 0: Without the Global Administrator role the user cannot grant the tenant-wide
            // consent below, so the caller shows the manual registration instructions instead.
            if (!await IsGlobalAdminAsync(clientId, tenantUrl, ct))
                return AppRegistrationResult.FallbackRequired();

            // Step 1: Create Application in target tenant via Graph SDK
            var graph      = await _graphFactory.CreateClientAsync(clientId, tenantId, RegistrationScopes, ct);
            var requestApp = new Microsoft.Graph.Models.Application
            {
                DisplayName            = $"SharepointToolbox-EIT ({tenantDisplayName})",
                SignInAudience         = "AzureADMultipleOrgs",
                IsFallbackPublicClient = true,
                PublicClient           = new Microsoft.Graph.Models.PublicClientApplication
                {
                    RedirectUris = ["http://localhost"],
                },
                RequiredResourceAccess = BuildRequiredResourceAccess(),
            };

            // A null response counts as failure; createdApp is still null at that point, so
            // nothing is deleted.
            createdApp = await graph.Applications.PostAsync(requestApp, cancellationToken: ct)
                ?? throw new InvalidOperationException("Application creation returned null");

            _logger.LogInformation(
                "Application created: {AppId} / ObjectId: {ObjectId}",
                createdApp.AppId, createdApp.Id);

            // Step 2: Create the service principal of the new application in this tenant.
            var localSp = await graph.ServicePrincipals.PostAsync(
                new Microsoft.Graph.Models.ServicePrincipal { AppId = createdApp.AppId },
                cancellationToken: ct)
                ?? throw new InvalidOperationException("ServicePrincipals.PostAsync returned null");

            // Step 3: Resolve the Graph and SharePoint resource service principals.
            var graphSpResponse = await graph.ServicePrincipals.GetAsync(rc =>
            {
                // Select keeps the response to the object id, which is all the grant needs.
                rc.QueryParameters.Filter = $"appId eq '{GraphAppId}'";
                rc.QueryParameters.Select  = ["id"];
            }, ct);
            // The first match is used. If none is found, the throw sends control to the catch,
            // which deletes the new application.
            var graphSpObjectId = graphSpResponse?.Value?.FirstOrDefault()?.Id
                ?? throw new InvalidOperationException("Microsoft Graph service principal not found");

            var sharePointSpResponse = await graph.ServicePrincipals.GetAsync(rc =>
            {
                rc.QueryParameters.Filter = $"appId eq '{SharePointAppId}'";
                rc.QueryParameters.Select  = ["id"];
            }, ct);
            var sharePointSpObjectId = sharePointSpResponse?.Value?.FirstOrDefault()?.Id
                ?? throw new InvalidOperationException("SharePoint service principal not found");

            // Step 4: Grant tenant-wide admin consent for both resources.
            await graph.Oauth2PermissionGrants.PostAsync(new OAuth2PermissionGrant
            {
                ClientId    = localSp.Id,
                ConsentType = "AllPrincipals",
                ResourceId  = graphSpObjectId,
                Scope       = "Application.ReadWrite.All Directory.Read.All",
            }, cancellationToken: ct);

            // Runs only after the Graph grant has succeeded; a failure here still triggers
            // rollback of the application.
            await graph.Oauth2PermissionGrants.PostAsync(new OAuth2PermissionGrant
            {
                ClientId    = localSp.Id,
                ConsentType = "AllPrincipals",
                ResourceId  = sharePointSpObjectId,
                Scope       = "AllSites.FullControl",
            }, cancellationToken: ct);

            _logger.LogInformation("Admin consent granted for Application {AppId}", createdApp.AppId);

            // AppId is taken as set on the Graph response; the null-forgiving operator assumes
            // that.
            return AppRegistrationResult.Success(createdApp.AppId!);
        }
        catch (ODataError odataError)
        {
            // ODataError is caught before the general handler so the Graph error code and message
            // reach the log. Both handlers roll back and then return the error as a failure.
            _logger.LogWarning(odataError,
                "Graph error during app registration: code={Code} message={Message}",
                odataError.Error?.Code, odataError.Error?.Message);
            await RollbackAsync(createdApp!, clientId, tenantId, CancellationToken.None);
            return AppRegistrationResult.Failure(odataError.Error?.Message ?? odataError.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "App registration failed for tenant {TenantId}", tenantId);
            await RollbackAsync(createdApp!, clientId, tenantId, CancellationToken.None);
            return AppRegistrationResult.Failure(ex.Message);
        }
    }

    /// <summary>Delete the Application.</summary>
    private async Task RollbackAsync(
        Microsoft.Graph.Models.Application createdApp, string clientId, string tenantId, CancellationToken ct)
    {
        // Covers failures before the application was created, when createdApp is still null.
        if (createdApp?.Id is null) return;

        try
        {
            // The callers pass no cancellation token, so a cancelled registration is still rolled
            // back; a failed delete is only logged.
            var graph = await _graphFactory.CreateClientAsync(clientId, tenantId, RegistrationScopes, ct);
            await graph.Applications[createdApp.Id].DeleteAsync(cancellationToken: ct);
            _logger.LogInformation("Rollback: deleted Application {ObjectId}", createdApp.Id);
        }
        catch (Exception ex)
        {
            // Swallowed so the caller sees the registration error, not the rollback error.
            _logger.LogWarning(ex, "Rollback failed for Application {ObjectId}", createdApp.Id);
        }
    }

    /// <summary>
    /// Every failure, including an invalid tenant URL, is logged and rethrown, so the caller keeps
    /// the registration.
    /// </summary>
    public async Task RemoveAsync(string clientId, string tenantUrl, string appId, CancellationToken ct)
    {
        try
        {
            var tenantId = ResolveTenantId(tenantUrl);
            var graph = await _graphFactory.CreateClientAsync(clientId, tenantId, RegistrationScopes, ct);
            // Addresses the application by appId through the alternate-key syntax, not by object
            // id.
            await graph.Applications[$"(appId='{appId}')"].DeleteAsync(cancellationToken: ct);
            _logger.LogInformation("Removed Application appId={AppId}", appId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RemoveAsync failed for appId={AppId}", appId);
            throw;
        }
    }

    internal static string ResolveTenantId(string tenantUrl)
    {
        // Relative or malformed URLs are rejected before any Graph call is made.
        if (!Uri.TryCreate(tenantUrl, UriKind.Absolute, out var uri))
            throw new ArgumentException($"Invalid tenant URL: '{tenantUrl}'", nameof(tenantUrl));

        var host = uri.Host;
        var firstDot = host.IndexOf('.');
        // Rejects hosts with no dot, or with a dot in first position, which would leave an empty
        // label.
        if (firstDot <= 0)
            throw new ArgumentException($"Cannot derive tenant from host '{host}'", nameof(tenantUrl));

        var label = host[..firstDot];
        const string suffix = "-admin";
        // Compared case-insensitively, so "-ADMIN" is stripped as well.
        if (label.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            label = label[..^suffix.Length];

        return $"{label}.onmicrosoft.com";
    }

    public async Task ClearMsalSessionAsync(string clientId, string tenantUrl)
    {
        // Clear the cached MSAL refresh token for this tenant so the next Graph call
        // triggers a fresh interactive consent flow with updated permissions.
        await _sessionManager.ClearSessionAsync(tenantUrl);

        // Also remove every cached account and unregister the token cache.
        var pca = await _msalFactory.GetOrCreateAsync(clientId);
        // The account list is fetched again after each removal, and the loop ends only when the
        // cache reports no accounts.
        var accounts = (await pca.GetAccountsAsync()).ToList();
        while (accounts.Any())
        {
            await pca.RemoveAsync(accounts.First());
            accounts = (await pca.GetAccountsAsync()).ToList();
        }
        // Detaches the persistent cache from this client once its accounts are gone.
        _msalFactory.GetCacheHelper(clientId).UnregisterCache(pca.UserTokenCache);

        _logger.LogInformation("MSAL session cleared for clientId={ClientId}", clientId);
    }

    // Static builder for the required resource access.
    internal static List<RequiredResourceAccess> BuildRequiredResourceAccess()
    {
        // The Graph block and the SharePoint block each name their resource by appId and request
        // only delegated ("Scope") permissions.
        var graphBlock = new RequiredResourceAccess
        {
            ResourceAppId  = GraphAppId,
            ResourceAccess = new List<Microsoft.Graph.Models.ResourceAccess>
            {
                // Graph delegated scopes (stable well-known IDs from Graph API contract)
                new() { Id = Guid.Parse("e1fe6dd8-ba31-4d61-89e7-88639da4683d"), Type = "Scope" },
                new() { Id = Guid.Parse("a154be20-db9c-4678-8ab7-66f6cc099a59"), Type = "Scope" },
                new() { Id = Guid.Parse("5b567255-7703-4780-807c-7be8301ae99b"), Type = "Scope" },
                new() { Id = Guid.Parse("06da0dbc-49e2-44d2-8312-53f166ab848a"), Type = "Scope" },
            }
        };

        var spBlock = new RequiredResourceAccess
        {
            ResourceAppId  = SharePointAppId,
            ResourceAccess =
            [
                new() { Id = Guid.Parse("56680e0d-d2a3-4ae1-80d8-3c4a5c70c4a6"), Type = "Scope" },
            ]
        };

        // The Graph block comes first and the SharePoint block second.
        return [graphBlock, spBlock];
    }
}
