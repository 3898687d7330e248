/*
 * Tests check two things: how BrandingRepository loads and saves a JSON file on disk, and how
 * System.Text.Json writes and reads the ClientLogo of a TenantProfile. Each test instance gets its
 * own temp path, which the constructor deletes so the repository starts from a missing file.
 * Dispose removes that path and a ".tmp" sibling if either exists. The last two tests never touch
 * the repository: they serialize with camelCase names and read back case-insensitively.
 */
using System.Text.Json;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;

namespace SharepointToolbox.Tests.Services;

/// <summary>
/// The trait lets test runners include or exclude these tests by the category "Unit".
/// </summary>
[Trait("Category", "Unit")]
public class BrandingRepositoryTests : IDisposable
{
    private readonly string _tempFile;

    public BrandingRepositoryTests()
    {
        // GetTempFileName creates an empty file to reserve a unique name in the temp folder.
        _tempFile = Path.GetTempFileName();
        // Without this delete, the first LoadAsync would find a zero-byte file instead of a
        // missing one.
        File.Delete(_tempFile); // start with nonexistent file
    }

    public void Dispose()
    {
        if (File.Exists(_tempFile)) File.Delete(_tempFile);
        // The ".tmp" sibling is also removed so no file is left behind in the temp folder after
        // any test.
        if (File.Exists(_tempFile + ".tmp")) File.Delete(_tempFile + ".tmp");
    }

    private BrandingRepository CreateRepository() => new BrandingRepository(_tempFile);

    [Fact]
    public async Task LoadAsync_MissingFile_ReturnsDefaultBrandingSettings()
    {
        var repo = CreateRepository();
        var settings = await repo.LoadAsync();
        // A missing file must give settings whose MspLogo is null, not an exception.
        Assert.Null(settings.MspLogo);
    }

    [Fact]
    public async Task SaveAndLoad_RoundTrips_MspLogo()
    {
        var repo = CreateRepository();
        var logo = new LogoData { Base64 = "abc123==", MimeType = "image/png" };
        var original = new BrandingSettings { MspLogo = logo };

        await repo.SaveAsync(original);
        var loaded = await repo.LoadAsync();

        Assert.NotNull(loaded.MspLogo);
        Assert.Equal("abc123==", loaded.MspLogo!.Base64);
        Assert.Equal("image/png", loaded.MspLogo.MimeType);
    }

    [Fact]
    public async Task SaveAsync_CreatesDirectoryIfNotExists()
    {
        // A random folder name plus "subdir" gives two directory levels that do not exist yet, so
        // SaveAsync has to create both before it can write.
        string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "subdir");
        string filePath = Path.Combine(tempDir, "branding.json");
        var repo = new BrandingRepository(filePath);

        try
        {
            await repo.SaveAsync(new BrandingSettings());
            Assert.True(File.Exists(filePath), "File must be created even when directory did not exist");
        }
        finally
        {
            // The cleanup in finally still runs when the assertion fails.
            if (File.Exists(filePath)) File.Delete(filePath);
            if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
        }
    }

    [Fact]
    public async Task TenantProfile_WithClientLogo_SerializesAndDeserializesCorrectly()
    {
        var logo = new LogoData { Base64 = "xyz==", MimeType = "image/jpeg" };
        var profile = new TenantProfile
        {
            Name = "Contoso",
            TenantUrl = "https://contoso.sharepoint.com",
            ClientId = "client-id-123",
            ClientLogo = logo
        };

        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
        // Only the key name "clientLogo" and the fact that it is an object are checked here, not
        // its inner layout.
        var json = JsonSerializer.Serialize(profile, options);
        using var doc = JsonDocument.Parse(json);
        Assert.True(doc.RootElement.TryGetProperty("clientLogo", out var clientLogoElem),
            "JSON must contain 'clientLogo' key (camelCase)");
        Assert.Equal(JsonValueKind.Object, clientLogoElem.ValueKind);

        // Deserialize and verify round-trip
        var readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Case-insensitive reading lets the camelCase keys written above bind to the model's
        // properties.
        var loaded = JsonSerializer.Deserialize<TenantProfile>(json, readOptions);
        Assert.NotNull(loaded?.ClientLogo);
        Assert.Equal("xyz==", loaded.ClientLogo!.Base64);
        Assert.Equal("image/jpeg", loaded.ClientLogo.MimeType);
    }

    [Fact]
    public async Task TenantProfile_WithoutClientLogo_SerializesWithNullAndDeserializesWithNull()
    {
        var profile = new TenantProfile
        {
            Name = "Fabrikam",
            TenantUrl = "https://fabrikam.sharepoint.com",
            ClientId = "client-id-456"
        };

        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
        // ClientLogo is left unset, so the JSON is written with its default value and must read
        // back as null rather than as an empty LogoData.
        var json = JsonSerializer.Serialize(profile, options);
        var readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var loaded = JsonSerializer.Deserialize<TenantProfile>(json, readOptions);
        Assert.NotNull(loaded);
        Assert.Null(loaded.ClientLogo); // Null roundtrip
    }
}
