/*
 * Covers ProfileRepository's JSON file and ProfileService's add, rename, delete and update built
 * on it. Each test instance gets its own temp path that starts out absent, so loads see a missing
 * file unless a test writes one. CreateService wraps a fresh repository over that same path, and
 * the service tests read back through GetProfilesAsync. Unknown names raise KeyNotFoundException,
 * and unparseable content raises InvalidDataException.
 */
using System.IO;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;

namespace SharepointToolbox.Tests.Services;

[Xunit.Trait("Category", "Unit")]
public class ProfileServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so no two tests share this file.
    /// </summary>
    private readonly string _tempFile;

    public ProfileServiceTests()
    {
        // GetTempFileName creates an empty file to reserve a unique name. Deleting it keeps only
        // the name, so a first load takes the missing-file path rather than reading an empty file.
        _tempFile = Path.GetTempFileName();
        File.Delete(_tempFile);
    }

    public void Dispose()
    {
        // Removes the profile file and any .tmp sibling, whatever state the test left behind.
        if (File.Exists(_tempFile)) File.Delete(_tempFile);
        if (File.Exists(_tempFile + ".tmp")) File.Delete(_tempFile + ".tmp");
    }

    private ProfileRepository CreateRepository() => new(_tempFile);
    private ProfileService CreateService() => new(CreateRepository());

    [Xunit.Fact]
    public async Task SaveAndLoad_RoundTrips_Profiles()
    {
        var repo = CreateRepository();
        var profiles = new List<TenantProfile>
        {
            new() { Name = "Contoso", TenantUrl = "https://contoso.sharepoint.com", ClientId = "client-id-1" },
            new() { Name = "Fabrikam", TenantUrl = "https://fabrikam.sharepoint.com", ClientId = "client-id-2" }
        };

        await repo.SaveAsync(profiles);
        var loaded = await repo.LoadAsync();

        // Order is preserved: index 0 is the first profile in the saved list.
        Xunit.Assert.Equal(2, loaded.Count);
        Xunit.Assert.Equal("Contoso", loaded[0].Name);
        Xunit.Assert.Equal("https://contoso.sharepoint.com", loaded[0].TenantUrl);
        Xunit.Assert.Equal("client-id-1", loaded[0].ClientId);
        Xunit.Assert.Equal("Fabrikam", loaded[1].Name);
    }

    [Xunit.Fact]
    public async Task LoadAsync_MissingFile_ReturnsEmptyList()
    {
        var repo = CreateRepository();
        var result = await repo.LoadAsync();
        // A missing file gives an empty list, not null and not an exception.
        Xunit.Assert.Empty(result);
    }

    [Xunit.Fact]
    public async Task LoadAsync_CorruptJson_ThrowsInvalidDataException()
    {
        await File.WriteAllTextAsync(_tempFile, "{ not valid json !!!", System.Text.Encoding.UTF8);
        var repo = CreateRepository();

        // ThrowsAsync checks the exact type, so a raw JSON parser exception would fail this test.
        await Xunit.Assert.ThrowsAsync<InvalidDataException>(() => repo.LoadAsync());
    }

    [Xunit.Fact]
    public async Task SaveAsync_ConcurrentCalls_DoNotCorruptFile()
    {
        var repo = CreateRepository();
        var tasks = new List<Task>();

        // Ten saves race on one repository, each writing a single profile. Whichever save finishes
        // last wins, and the file must still parse to exactly one profile.
        for (var i = 0; i < 10; i++)
        {
            // A for-loop variable is shared across iterations, so each lambda needs its own copy
            // of the index.
            var idx = i;
            tasks.Add(Task.Run(async () =>
            {
                var profiles = new List<TenantProfile>
                {
                    new() { Name = $"Profile{idx}", TenantUrl = $"https://tenant{idx}.sharepoint.com", ClientId = $"cid-{idx}" }
                };
                await repo.SaveAsync(profiles);
            }));
        }

        await Task.WhenAll(tasks);

        var loaded = await repo.LoadAsync();
        Xunit.Assert.NotNull(loaded);
        Xunit.Assert.Single(loaded);
    }

    [Xunit.Fact]
    public async Task AddProfileAsync_PersistsNewProfile()
    {
        var service = CreateService();
        var profile = new TenantProfile { Name = "TestTenant", TenantUrl = "https://test.sharepoint.com", ClientId = "test-cid" };
        await service.AddProfileAsync(profile);

        var profiles = await service.GetProfilesAsync();
        Xunit.Assert.Single(profiles);
        Xunit.Assert.Equal("TestTenant", profiles[0].Name);
    }

    [Xunit.Fact]
    public async Task RenameProfileAsync_ChangesName_AndPersists()
    {
        var service = CreateService();
        await service.AddProfileAsync(new TenantProfile { Name = "OldName", TenantUrl = "https://test.sharepoint.com", ClientId = "cid" });
        // Renaming replaces the name of the existing entry; the list must still hold exactly one
        // profile.
        await service.RenameProfileAsync("OldName", "NewName");

        var profiles = await service.GetProfilesAsync();
        Xunit.Assert.Single(profiles);
        Xunit.Assert.Equal("NewName", profiles[0].Name);
    }

    [Xunit.Fact]
    public async Task RenameProfileAsync_ProfileNotFound_ThrowsKeyNotFoundException()
    {
        var service = CreateService();
        // With nothing stored, rename, delete and update each raise KeyNotFoundException.
        await Xunit.Assert.ThrowsAsync<KeyNotFoundException>(() =>
            service.RenameProfileAsync("NonExistent", "NewName"));
    }

    [Xunit.Fact]
    public async Task DeleteProfileAsync_RemovesProfile()
    {
        var service = CreateService();
        await service.AddProfileAsync(new TenantProfile { Name = "ToDelete", TenantUrl = "https://test.sharepoint.com", ClientId = "cid" });
        await service.DeleteProfileAsync("ToDelete");

        var profiles = await service.GetProfilesAsync();
        Xunit.Assert.Empty(profiles);
    }

    [Xunit.Fact]
    public async Task DeleteProfileAsync_ProfileNotFound_ThrowsKeyNotFoundException()
    {
        var service = CreateService();
        await Xunit.Assert.ThrowsAsync<KeyNotFoundException>(() =>
            service.DeleteProfileAsync("NonExistent"));
    }

    [Xunit.Fact]
    public async Task UpdateProfileAsync_UpdatesExistingProfile_AndPersists()
    {
        var service = CreateService();

        var profile = new TenantProfile { Name = "UpdateMe", TenantUrl = "https://update.sharepoint.com", ClientId = "cid-update" };
        await service.AddProfileAsync(profile);

        // ClientLogo is set only after the add, so the assertion can pass only if
        // UpdateProfileAsync stores the change.
        profile.ClientLogo = new LogoData { Base64 = "abc==", MimeType = "image/png" };
        await service.UpdateProfileAsync(profile);

        var profiles = await service.GetProfilesAsync();
        Xunit.Assert.Single(profiles);
        Xunit.Assert.NotNull(profiles[0].ClientLogo);
        Xunit.Assert.Equal("abc==", profiles[0].ClientLogo!.Base64);
    }

    [Xunit.Fact]
    public async Task UpdateProfileAsync_ProfileNotFound_ThrowsKeyNotFoundException()
    {
        var service = CreateService();
        var profile = new TenantProfile { Name = "NonExistent", TenantUrl = "https://x.sharepoint.com", ClientId = "cid" };
        // The name "NonExistent" was never added, so the update must fail rather than insert it.
        await Xunit.Assert.ThrowsAsync<KeyNotFoundException>(() =>
            service.UpdateProfileAsync(profile));
    }

    [Xunit.Fact]
    public async Task SaveAsync_JsonOutput_UsesProfilesRootKey()
    {
        var repo = CreateRepository();
        var profiles = new List<TenantProfile>
        {
            new() { Name = "Test", TenantUrl = "https://test.sharepoint.com", ClientId = "cid" }
        };

        await repo.SaveAsync(profiles);

        // Reading the raw text checks key casing as written on disk, not as a lenient deserializer
        // would accept it.
        var json = await File.ReadAllTextAsync(_tempFile);
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;

        Xunit.Assert.True(root.TryGetProperty("profiles", out var profilesElement),
            "Root JSON object must contain 'profiles' key (camelCase)");

        Xunit.Assert.Equal(System.Text.Json.JsonValueKind.Array, profilesElement.ValueKind);

        var first = profilesElement.EnumerateArray().First();
        Xunit.Assert.True(first.TryGetProperty("name", out _), "Profile must have 'name' (camelCase)");
        Xunit.Assert.True(first.TryGetProperty("tenantUrl", out _), "Profile must have 'tenantUrl' (camelCase)");
        Xunit.Assert.True(first.TryGetProperty("clientId", out _), "Profile must have 'clientId' (camelCase)");
    }
}
