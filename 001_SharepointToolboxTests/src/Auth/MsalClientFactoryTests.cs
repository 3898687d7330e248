using SharepointToolbox.Infrastructure.Auth;
using Xunit;

namespace SharepointToolbox.Tests.Auth;

/// <summary>
/// Unit tests for MsalClientFactory.
/// These tests do NOT trigger interactive browser authentication — they only verify
/// PCA creation, caching, and concurrency safety using a temp cache directory.
/// </summary>
[Trait("Category", "Unit")]
public class MsalClientFactoryTests : IDisposable
{
    private readonly string _tempCacheDir;

    public MsalClientFactoryTests()
    {
        // A unique temp cache folder per instance keeps token caches from separate tests apart.
        _tempCacheDir = Path.Combine(Path.GetTempPath(), "MsalClientFactoryTests_" + Guid.NewGuid());
        Directory.CreateDirectory(_tempCacheDir);
    }

    public void Dispose()
    {
        // Clean up temp cache directory
        try { Directory.Delete(_tempCacheDir, recursive: true); } catch { /* best effort */ }
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the MSAL token cache is protected with DPAPI
    public async Task GetOrCreateAsync_SameClientId_ReturnsSameInstance()
    {
        var factory = new MsalClientFactory(_tempCacheDir);

        // Clients are cached by client ID, so the same ID returns the same instance.
        var pca1 = await factory.GetOrCreateAsync("clientA");
        var pca2 = await factory.GetOrCreateAsync("clientA");

        Assert.Same(pca1, pca2);
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the MSAL token cache is protected with DPAPI
    public async Task GetOrCreateAsync_DifferentClientIds_ReturnDifferentInstances()
    {
        var factory = new MsalClientFactory(_tempCacheDir);

        var pcaA = await factory.GetOrCreateAsync("clientA");
        var pcaB = await factory.GetOrCreateAsync("clientB");

        Assert.NotSame(pcaA, pcaB);
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // the MSAL token cache is protected with DPAPI
    public async Task GetOrCreateAsync_ConcurrentCalls_DoNotCreateDuplicateInstances()
    {
        var factory = new MsalClientFactory(_tempCacheDir);

        // Fire 10 concurrent calls for the same ClientId
        var tasks = Enumerable.Range(0, 10)
            .Select(_ => factory.GetOrCreateAsync("clientConcurrent"))
            .ToArray();

        var results = await Task.WhenAll(tasks);

        // All results must reference the same PCA instance
        var first = results[0];
        Assert.All(results, r => Assert.Same(first, r));
    }

    [Fact]
    public void CacheDirectory_ResolvesToAppData_Not_Hardcoded()
    {
        // Parameterless constructor must resolve AppData-based path
        var factory = new MsalClientFactory();

        var expectedBase = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var expectedPath = Path.Combine(expectedBase, "SharepointToolbox", "auth");
        Assert.Equal(expectedPath, factory.CacheDirectory);
    }
}
