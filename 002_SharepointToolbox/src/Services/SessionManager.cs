/*
 * Caches one authenticated ClientContext per tenant URL, normalized by trimming trailing slashes
 * and lowercasing. GetOrCreateContextAsync and ClearSessionAsync run under a single semaphore. As
 * a result, concurrent requests cause at most one interactive sign-in per tenant, and a context is
 * not disposed while it is being created. IsAuthenticated reads the dictionary without the lock.
 */
using System.Diagnostics;
using Microsoft.Identity.Client.Extensions.Msal;
using Microsoft.SharePoint.Client;
using PnP.Framework;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;

namespace SharepointToolbox.Services;

public class SessionManager : ISessionManager
{
    private readonly MsalClientFactory _msalFactory;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ClientContext> _contexts = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SessionManager(MsalClientFactory msalFactory)
    {
        _msalFactory = msalFactory;
    }

    /// <summary>
    /// Reads the concurrent dictionary without taking the lock, so a sign-in in progress does not
    /// block it.
    /// </summary>
    public bool IsAuthenticated(string tenantUrl) =>
        _contexts.ContainsKey(NormalizeUrl(tenantUrl));

    public async Task<ClientContext> GetOrCreateContextAsync(TenantProfile profile, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(profile.TenantUrl);
        ArgumentException.ThrowIfNullOrEmpty(profile.ClientId);

        var key = NormalizeUrl(profile.TenantUrl);

        // The lock is held across the whole interactive sign-in, so a request for any other tenant
        // waits until that sign-in finishes or ct is cancelled.
        await _lock.WaitAsync(ct);
        try
        {
            // This check runs under the lock, so a caller that waited behind a sign-in for the
            // same tenant gets the context that sign-in stored.
            if (_contexts.TryGetValue(key, out var existing))
                return existing;

            // Make sure the MSAL client and its cache helper exist before the
            // authentication manager registers the token cache.
            await _msalFactory.GetOrCreateAsync(profile.ClientId);
            MsalCacheHelper cacheHelper = _msalFactory.GetCacheHelper(profile.ClientId);

            var authManager = AuthenticationManager.CreateWithInteractiveLogin(
                profile.ClientId,
                (url, port) =>
                {
                    // Explicit OS-level browser launch via the Windows shell.
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                },
                null, null, null, AzureEnvironment.Production,
                tokenCache => cacheHelper.RegisterCache(tokenCache),
                false);

            var context = await authManager.GetContextAsync(profile.TenantUrl, ct, "PnP", "https://pnp.github.io");
            // The context is stored only after sign-in succeeds; an exception or cancellation
            // leaves nothing cached, and the next call prompts again.
            _contexts[key] = context;
            return context;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearSessionAsync(string tenantUrl)
    {
        var key = NormalizeUrl(tenantUrl);
        // Takes no cancellation token, so it waits for any sign-in in progress to finish.
        await _lock.WaitAsync();
        try
        {
            if (_contexts.TryGetValue(key, out var ctx))
            {
                ctx.Dispose();
                _contexts.TryRemove(key, out _);
            }
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// "X/" and "x" map to the same key.
    /// </summary>
    private static string NormalizeUrl(string url) =>
        url.TrimEnd('/').ToLowerInvariant();
}
