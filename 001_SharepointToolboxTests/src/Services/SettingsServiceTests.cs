/*
 * Covers SettingsRepository's JSON file and SettingsService's language and data-folder setters,
 * each test over its own temp path that starts out absent. A missing file yields default settings,
 * and saves write camelCase keys through a .tmp file that is gone afterwards. SetLanguageAsync
 * rejects unsupported codes while SetDataFolderAsync accepts an empty path.
 */
using System.IO;
using System.Text.Json;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;

namespace SharepointToolbox.Tests.Services;

[Xunit.Trait("Category", "Unit")]
public class SettingsServiceTests : IDisposable
{
    private readonly string _tempFile;

    public SettingsServiceTests()
    {
        // Use a unique temp path per test instance to avoid cross-test interference
        _tempFile = Path.GetTempFileName();
        // Delete the auto-created empty file so GetTempFileName gives us a path, not a file
        File.Delete(_tempFile);
    }

    public void Dispose()
    {
        // Removes both the settings file and its .tmp staging file so nothing carries into later
        // runs.
        if (File.Exists(_tempFile)) File.Delete(_tempFile);
        if (File.Exists(_tempFile + ".tmp")) File.Delete(_tempFile + ".tmp");
    }

    private SettingsRepository CreateRepository() => new(_tempFile);
    private SettingsService CreateService() => new(CreateRepository());

    [Xunit.Fact]
    public async Task LoadAsync_MissingFile_ReturnsDefaultSettings()
    {
        var repo = CreateRepository();
        var settings = await repo.LoadAsync();

        // Defaults: DataFolder empty and Lang "en".
        Xunit.Assert.Equal(string.Empty, settings.DataFolder);
        Xunit.Assert.Equal("en", settings.Lang);
    }

    [Xunit.Fact]
    public async Task SaveAndLoad_RoundTrips_DataFolderAndLang()
    {
        var repo = CreateRepository();
        var original = new AppSettings { DataFolder = @"C:\Exports", Lang = "fr" };

        await repo.SaveAsync(original);
        var loaded = await repo.LoadAsync();

        Xunit.Assert.Equal(@"C:\Exports", loaded.DataFolder);
        Xunit.Assert.Equal("fr", loaded.Lang);
    }

    [Xunit.Fact]
    public async Task SaveAsync_SerializedJson_UsesDataFolderAndLangKeys()
    {
        var repo = CreateRepository();
        await repo.SaveAsync(new AppSettings { DataFolder = @"C:\Exports", Lang = "fr" });

        // Reading the raw text checks key casing as written on disk.
        var json = await File.ReadAllTextAsync(_tempFile);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        Xunit.Assert.True(root.TryGetProperty("dataFolder", out _), "JSON must contain 'dataFolder' key (camelCase for schema compatibility)");
        Xunit.Assert.True(root.TryGetProperty("lang", out _), "JSON must contain 'lang' key (camelCase for schema compatibility)");
    }

    [Xunit.Fact]
    public async Task SaveAsync_UsesTmpFileThenMove()
    {
        var repo = CreateRepository();
        await repo.SaveAsync(new AppSettings { DataFolder = @"C:\Test", Lang = "en" });
        // After successful save, the .tmp file should not exist (it was moved)
        Xunit.Assert.False(File.Exists(_tempFile + ".tmp"), "Temp file should have been moved/deleted after successful save");
        // Together with the check above, this shows the data reached the final path and the
        // staging file did not linger.
        Xunit.Assert.True(File.Exists(_tempFile), "Settings file must exist after save");
    }

    [Xunit.Fact]
    public async Task SetLanguageAsync_PersistsLang()
    {
        var service = CreateService();
        // GetSettingsAsync on the same service must reflect the value just set.
        await service.SetLanguageAsync("fr");
        var settings = await service.GetSettingsAsync();
        Xunit.Assert.Equal("fr", settings.Lang);
    }

    [Xunit.Fact]
    public async Task SetDataFolderAsync_PersistsPath()
    {
        var service = CreateService();
        await service.SetDataFolderAsync(@"C:\Exports");
        var settings = await service.GetSettingsAsync();
        Xunit.Assert.Equal(@"C:\Exports", settings.DataFolder);
    }

    [Xunit.Fact]
    public async Task SetDataFolderAsync_EmptyString_IsAllowed()
    {
        var service = CreateService();
        // First set a real path
        await service.SetDataFolderAsync(@"C:\Exports");
        // Then clear it (user may revert to ask-every-time)
        await service.SetDataFolderAsync(string.Empty);
        var settings = await service.GetSettingsAsync();
        Xunit.Assert.Equal(string.Empty, settings.DataFolder);
    }

    [Xunit.Fact]
    public async Task SetLanguageAsync_InvalidCode_ThrowsArgumentException()
    {
        var service = CreateService();
        // "en" and "fr" are accepted elsewhere in these tests; "de" must be rejected with
        // ArgumentException.
        await Xunit.Assert.ThrowsAsync<ArgumentException>(() => service.SetLanguageAsync("de"));
    }
}
