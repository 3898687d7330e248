using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace SharepointToolbox.Infrastructure.Auth;

/// <summary>
/// Factory that returns a shared <see cref="IPublicClientApplication"/> per clientId.
/// Each clientId gets its own MSAL token cache stored in the app data folder.
/// </summary>
public class MsalClientFactory
{
    /// <summary>
    /// Both dictionaries are only changed under _lock; GetCacheHelper reads _helpers without it,
    /// so that one is concurrent.
    /// </summary>
    private readonly Dictionary<string, IPublicClientApplication> _clients = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, MsalCacheHelper> _helpers = new();
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>App data folder: %APPDATA%\SharepointToolbox\auth\</summary>
    public string CacheDirectory { get; }

    public MsalClientFactory()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SharepointToolbox", "auth"))
    {
    }

    public MsalClientFactory(string cacheDirectory)
    {
        CacheDirectory = cacheDirectory;
    }

    /// <summary>
    /// Returns the shared IPublicClientApplication for the given clientId, creating it if needed.
    /// </summary>
    public async Task<IPublicClientApplication> GetOrCreateAsync(string clientId)
    {
        await _lock.WaitAsync();
        try
        {
            if (_clients.TryGetValue(clientId, out var existing))
                return existing;

            // Creates the folder on first use; it is a no-op when the folder already exists.
            Directory.CreateDirectory(CacheDirectory);

            // One cache file per clientId, so different app registrations never share tokens.
            var storageProps = new StorageCreationPropertiesBuilder(
                $"msal_{clientId}.cache", CacheDirectory)
                .Build();

            var pca = PublicClientApplicationBuilder
                .Create(clientId)
                .WithDefaultRedirectUri()
                .WithLegacyCacheCompatibility(false)
                .Build();

            // The helper persists the token cache to the file and reloads it, so tokens survive
            // restarts.
            var helper = await MsalCacheHelper.CreateAsync(storageProps);
            helper.RegisterCache(pca.UserTokenCache);

            // Stored only after the helper is registered, so a failure above leaves no half-set-up
            // entry.
            _clients[clientId] = pca;
            _helpers[clientId] = helper;

            return pca;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns the <see cref="MsalCacheHelper"/> registered for the given clientId.
    /// Call <see cref="GetOrCreateAsync"/> first, otherwise throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public MsalCacheHelper GetCacheHelper(string clientId)
    {
        if (!_helpers.TryGetValue(clientId, out var helper))
            throw new InvalidOperationException(
                $"No cache helper found for clientId '{clientId}'. Call GetOrCreateAsync first.");
        return helper;
    }
}
