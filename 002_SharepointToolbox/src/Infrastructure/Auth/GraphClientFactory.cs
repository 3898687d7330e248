using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace SharepointToolbox.Infrastructure.Auth;

/// <summary>
/// Creates <see cref="GraphServiceClient"/> instances backed by MSAL silent/interactive auth.
/// Uses <see cref="MsalClientFactory"/> to share a single IPublicClientApplication per clientId.
/// </summary>
public class GraphClientFactory
{
    private readonly MsalClientFactory _msalFactory;

    public GraphClientFactory(MsalClientFactory msalFactory)
    {
        _msalFactory = msalFactory;
    }

    /// <summary>
    /// Creates a <see cref="GraphServiceClient"/> for the given clientId using the default
    /// Graph scopes and no tenant pinning.
    /// </summary>
    public Task<GraphServiceClient> CreateClientAsync(string clientId, CancellationToken ct = default)
        => CreateClientAsync(clientId, tenantId: null, ct);

    /// <summary>
    /// Creates a <see cref="GraphServiceClient"/> for the given clientId, scoped to
    /// <paramref name="tenantId"/> (if provided, pins MSAL auth to that specific tenant
    /// to avoid the /organizations/ vs /consumers/ mismatch). Loads any cached account
    /// so returning users get a silent token refresh.
    /// </summary>
    public Task<GraphServiceClient> CreateClientAsync(string clientId, string? tenantId, CancellationToken ct)
        => CreateClientAsync(clientId, tenantId, scopes: null, ct);

    /// <summary>
    /// Creates a <see cref="GraphServiceClient"/> for the given clientId, with explicit
    /// <paramref name="scopes"/> (e.g. external-sharing scopes). When <paramref name="scopes"/>
    /// is null falls back to the Graph .default scope so existing callers are unaffected.
    /// </summary>
    public async Task<GraphServiceClient> CreateClientAsync(string clientId, string? tenantId, string[]? scopes, CancellationToken ct)
    {
        // The same IPublicClientApplication is reused per clientId, so every client built here
        // shares that token cache.
        var pca     = await _msalFactory.GetOrCreateAsync(clientId);
        // Only the first cached account is used; with several signed-in accounts the choice
        // follows MSAL's account order.
        var account = (await pca.GetAccountsAsync()).FirstOrDefault();
        // ".default" asks for every permission already consented for the app registration rather
        // than a named list.
        var effectiveScopes = scopes ?? new[] { "https://graph.microsoft.com/.default" };
        var tokenProvider = new MsalTokenProvider(pca, account, effectiveScopes, tenantId);
        // Each request asks the provider for a token, so silent refresh happens per call rather
        // than once here.
        return new GraphServiceClient(new BaseBearerTokenAuthenticationProvider(tokenProvider));
    }
}

/// <summary>
/// Kiota <see cref="IAccessTokenProvider"/> that bridges MSAL silent/interactive auth
/// to Graph SDK requests. Tries silent first, falls back to interactive browser prompt.
/// </summary>
internal class MsalTokenProvider : IAccessTokenProvider
{
    private readonly IPublicClientApplication _pca;
    private IAccount? _account;
    private readonly string[] _scopes;
    private readonly string? _tenantId;

    /// <summary>
    /// A validator built with null places no host restriction, so a token is returned for any
    /// request URI.
    /// </summary>
    public AllowedHostsValidator AllowedHostsValidator { get; } = new(null);

    public MsalTokenProvider(IPublicClientApplication pca, IAccount? account, string[] scopes,
        string? tenantId = null)
    {
        _pca     = pca;
        _account = account;
        _scopes  = scopes;
        _tenantId = tenantId;
    }

    public async Task<string> GetAuthorizationTokenAsync(
        Uri uri,
        Dictionary<string, object>? additionalAuthenticationContext = null,
        CancellationToken cancellationToken = default)
    {
        // Try to pick up any account cached since this provider was created.
        if (_account is null)
            _account = (await _pca.GetAccountsAsync()).FirstOrDefault();

        if (_account is not null)
        {
            try
            {
                var silentBuilder = _pca.AcquireTokenSilent(_scopes, _account);
                // Pinning the tenant keeps the token authority matching the target tenant instead
                // of the common endpoint.
                if (_tenantId is not null) silentBuilder = silentBuilder.WithTenantId(_tenantId);
                return (await silentBuilder.ExecuteAsync(cancellationToken)).AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                // Token expired and refresh failed — fall through to interactive.
            }
        }

        // Opens a browser prompt, so this path needs an interactive user session.
        var interactiveBuilder = _pca.AcquireTokenInteractive(_scopes);
        if (_tenantId is not null) interactiveBuilder = interactiveBuilder.WithTenantId(_tenantId);
        var result = await interactiveBuilder
            .ExecuteAsync(cancellationToken);

        // Remembered so the next call can go silent.
        _account = result.Account;
        return result.AccessToken;
    }
}
