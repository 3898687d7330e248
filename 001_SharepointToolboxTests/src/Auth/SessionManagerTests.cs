/*
 * Checks SessionManager's per-tenant sign-in state and its input checks, using a SessionManager
 * built over an MsalClientFactory whose token cache sits in a new temp directory for each test,
 * which Dispose deletes. Most tests involve no signed-in session: they check IsAuthenticated
 * before any sign-in, ClearSessionAsync on keys that were never created, and that
 * GetOrCreateContextAsync throws when TenantUrl or ClientId is null or empty. The last test sets
 * StandInTenant.Current and then lists sites through SiteListService. That service signs in
 * through the same SessionManager, so IsAuthenticated becomes true as a side effect of the
 * listing.
 */
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;
using SharepointToolbox.Services;
using SharePointStandIn;
using Xunit;

namespace SharepointToolbox.Tests.Auth;

/// <summary>
/// Unit tests for SessionManager. Sign-in goes through the SharePoint stand-in, which opens no
/// browser.
/// </summary>
[Trait("Category", "Unit")]
[Collection("StandInTenant")]
public class SessionManagerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory named with a new GUID, so tokens cached by one
    /// test are not seen by another.
    /// </summary>
    private readonly string _tempCacheDir;
    private readonly MsalClientFactory _factory;
    private readonly SessionManager _sessionManager;

    public SessionManagerTests()
    {
        _tempCacheDir = Path.Combine(Path.GetTempPath(), "SessionManagerTests_" + Guid.NewGuid());
        Directory.CreateDirectory(_tempCacheDir);
        _factory = new MsalClientFactory(_tempCacheDir);
        // The factory passed here is built on the temp directory, so sessions created in these
        // tests do not use the per-user AppData cache path.
        _sessionManager = new SessionManager(_factory);
    }

    public void Dispose()
    {
        // Deletion is best effort, so a cache file that is still locked leaves the directory
        // behind rather than failing the test.
        try { Directory.Delete(_tempCacheDir, recursive: true); } catch { /* best effort */ }
    }

    [Fact]
    public void IsAuthenticated_BeforeAnyAuth_ReturnsFalse()
    {
        var result = _sessionManager.IsAuthenticated("https://contoso.sharepoint.com");
        Assert.False(result);
    }

    [Fact]
    public void IsAuthenticated_NormalizesTrailingSlash()
    {
        // Both variants should return false (nothing cached but normalization shouldn't throw)
        Assert.False(_sessionManager.IsAuthenticated("https://contoso.sharepoint.com/"));
        Assert.False(_sessionManager.IsAuthenticated("https://contoso.sharepoint.com"));
    }

    [Fact]
    public async Task ClearSessionAsync_UnknownTenantUrl_DoesNotThrow()
    {
        // Clearing a session that was never created should be a no-op
        await _sessionManager.ClearSessionAsync("https://unknown.sharepoint.com");
    }

    [Fact]
    public async Task ClearSessionAsync_MultipleCalls_DoNotThrow()
    {
        // Multiple clears on the same (non-existent) key should not throw
        await _sessionManager.ClearSessionAsync("https://contoso.sharepoint.com");
        await _sessionManager.ClearSessionAsync("https://contoso.sharepoint.com");
    }

    [Fact]
    public async Task GetOrCreateContextAsync_NullTenantUrl_ThrowsArgumentException()
    {
        var profile = new TenantProfile { TenantUrl = null!, ClientId = "clientId", Name = "Test" };

        // ThrowsAnyAsync accepts ArgumentException or any subclass of it, such as
        // ArgumentNullException, so the null and empty cases may throw different types and still
        // pass.
        await Assert.ThrowsAnyAsync<ArgumentException>(
            () => _sessionManager.GetOrCreateContextAsync(profile));
    }

    [Fact]
    public async Task GetOrCreateContextAsync_EmptyTenantUrl_ThrowsArgumentException()
    {
        var profile = new TenantProfile { TenantUrl = "", ClientId = "clientId", Name = "Test" };

        await Assert.ThrowsAnyAsync<ArgumentException>(
            () => _sessionManager.GetOrCreateContextAsync(profile));
    }

    [Fact]
    public async Task GetOrCreateContextAsync_NullClientId_ThrowsArgumentException()
    {
        var profile = new TenantProfile { TenantUrl = "https://contoso.sharepoint.com", ClientId = null!, Name = "Test" };

        await Assert.ThrowsAnyAsync<ArgumentException>(
            () => _sessionManager.GetOrCreateContextAsync(profile));
    }

    [Fact]
    public async Task GetOrCreateContextAsync_EmptyClientId_ThrowsArgumentException()
    {
        var profile = new TenantProfile { TenantUrl = "https://contoso.sharepoint.com", ClientId = "", Name = "Test" };

        await Assert.ThrowsAnyAsync<ArgumentException>(
            () => _sessionManager.GetOrCreateContextAsync(profile));
    }

    /// <summary>
    /// Signs in through the SharePoint stand-in and lists the sites of a tenant made here.
    /// </summary>
    [Fact]
    [Trait("Category", "WindowsOnly")] // the MSAL token cache is protected with DPAPI
    public async Task GetOrCreateContextAsync_CreatesContext()
    {
        // StandInTenant.Current is static and shared. The StandInTenant collection groups this
        // class with other classes that set it, and xUnit runs the tests of one collection one at
        // a time, so no other test can replace the tenant partway through this one.
        StandInTenant.Current = new StandInTenant
        {
            Sites = { new SiteData { Url = "https://contoso.sharepoint.com/sites/hr", Title = "HR" } }
        };
        var profile = new TenantProfile { TenantUrl = "https://contoso.sharepoint.com", ClientId = "clientId", Name = "Test" };

        var sites = await new SiteListService(_sessionManager).GetSitesAsync(profile, new Progress<OperationProgress>(), default);

        // This is only asserted after GetSitesAsync has returned, so the session must have been
        // created by the service's own call through _sessionManager.
        Assert.True(_sessionManager.IsAuthenticated("https://contoso.sharepoint.com"));
        Assert.Equal("HR", Assert.Single(sites).Title);
    }
}
