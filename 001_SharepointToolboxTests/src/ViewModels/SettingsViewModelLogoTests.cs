/*
 * Tests for the settings tab view model over a real SettingsRepository in a temp file, with
 * branding mocked unless a test supplies its own. They check that the language, auto-ownership and
 * theme setters save to settings.json and apply, and that an unsupported language is refused. They
 * also check that the MSP logo commands exist and that clearing the logo calls the branding
 * service and empties the preview. The setters save without the test awaiting them, so
 * WaitForSavedAsync polls the file until the wanted change appears.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Tabs;
using Xunit;

namespace SharepointToolbox.Tests.ViewModels;

/// <summary>
/// Unit tests for SettingsViewModel MSP logo commands.
/// </summary>
[Trait("Category", "Unit")]
// The language test switches the global TranslationSource, so the class runs with its tests alone.
[Collection("TranslationSourceTests")]
public class SettingsViewModelLogoTests : IDisposable
{
    private readonly string _tempFile;

    public SettingsViewModelLogoTests()
    {
        // The temp file is deleted right away, so the path starts with no saved settings.
        _tempFile = Path.GetTempFileName();
        File.Delete(_tempFile);
    }

    public void Dispose()
    {
        if (File.Exists(_tempFile)) File.Delete(_tempFile);
        if (File.Exists(_tempFile + ".tmp")) File.Delete(_tempFile + ".tmp");
    }

    private SettingsViewModel CreateViewModel(IBrandingService? brandingService = null)
    {
        var repo = new SettingsRepository(_tempFile);
        var svc = new SettingsService(repo);
        // When a test supplies no branding service, a loose mock is used.
        var mockBranding = brandingService ?? new Mock<IBrandingService>().Object;
        var logger = NullLogger<SharepointToolbox.ViewModels.FeatureViewModelBase>.Instance;
        return new SettingsViewModel(svc, mockBranding, new ThemeManager(NullLogger<ThemeManager>.Instance), logger);
    }

    /// <summary>
    /// The setters save without being awaited, so settings.json is polled until the change lands.
    /// It is opened with FileShare.Delete so the poll never blocks the save replacing the file.
    /// </summary>
    private async Task<AppSettings> WaitForSavedAsync(Func<AppSettings, bool> done)
    {
        AppSettings? saved = null;
        // There are at most 200 tries 25 ms apart, about five seconds. After the last try the
        // method returns whatever was read, or null if the file never appeared, and the caller's
        // asserts then decide.
        for (var i = 0; i < 200 && (saved is null || !done(saved)); i++)
        {
            await Task.Delay(25);
            if (!File.Exists(_tempFile)) continue;
            using var fs = new FileStream(_tempFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Matching property names case-insensitively lets the file's property names bind to
            // AppSettings regardless of their casing.
            saved = JsonSerializer.Deserialize<AppSettings>(fs, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        return saved!;
    }

    // ---------------------------------------------------------------------------
    // Settings: language and auto take ownership saved and applied; bad code refused
    // ---------------------------------------------------------------------------

    [Fact]
    public async Task LanguageAndAutoTakeOwnership_SavedAndApplied_UnsupportedCodeRefused()
    {
        // The current culture is captured so the finally block can restore it after the test
        // switches languages.
        var original = TranslationSource.Instance.CurrentCulture;
        try
        {
            var vm = CreateViewModel();
            await vm.LoadAsync();

            vm.SelectedLanguage = "fr";
            await WaitForSavedAsync(s => s.Lang == "fr");
            vm.AutoTakeOwnership = true;
            // This waits only for AutoTakeOwnership. The asserts below then check that this second
            // save kept Lang as "fr".
            var saved = await WaitForSavedAsync(s => s.AutoTakeOwnership);
            Assert.Equal("fr", saved.Lang);
            Assert.True(saved.AutoTakeOwnership);
            // The French translation of the tab name shows the language was applied as well as
            // saved.
            Assert.Equal("Paramètres", TranslationSource.Instance["tab.settings"]);

            // The service refuses the code; its message is shown and settings.json keeps "fr".
            vm.SelectedLanguage = "de";
            // The message is read right after the setter, so the refusal is reported
            // synchronously.
            Assert.StartsWith("Unsupported language code 'de'. Supported: en, fr.", vm.StatusMessage);
            // A fresh repository reads the file on disk, independent of the view model's state.
            Assert.Equal("fr", (await new SettingsRepository(_tempFile).LoadAsync()).Lang);
        }
        finally
        {
            TranslationSource.Instance.CurrentCulture = original;
        }
    }

    [Fact]
    [Trait("Category", "WindowsOnly")] // ThemeManager reads Application.Current (WPF)
    public async Task SelectedTheme_Dark_IsSavedToSettingsJson()
    {
        var vm = CreateViewModel();

        vm.SelectedTheme = "Dark";

        Assert.Equal("Dark", (await WaitForSavedAsync(s => s.Theme == "Dark")).Theme);
        // An empty StatusMessage shows the theme change raised no error.
        Assert.Equal(string.Empty, vm.StatusMessage);
    }

    // ---------------------------------------------------------------------------
    // Commands exist
    // ---------------------------------------------------------------------------

    [Fact]
    public void Constructor_BrowseMspLogoCommand_IsNotNull()
    {
        var vm = CreateViewModel();
        Assert.NotNull(vm.BrowseMspLogoCommand);
    }

    [Fact]
    public void Constructor_ClearMspLogoCommand_IsNotNull()
    {
        var vm = CreateViewModel();
        Assert.NotNull(vm.ClearMspLogoCommand);
    }

    [Fact]
    public void Constructor_MspLogoPreview_IsNullByDefault()
    {
        var vm = CreateViewModel();
        Assert.Null(vm.MspLogoPreview);
    }

    // ---------------------------------------------------------------------------
    // ClearMspLogo: calls ClearMspLogoAsync and sets preview to null
    // ---------------------------------------------------------------------------

    [Fact]
    public async Task ClearMspLogoCommand_CallsClearMspLogoAsync_AndSetsMspLogoPreviewToNull()
    {
        var mockBranding = new Mock<IBrandingService>();
        // ClearMspLogoAsync returns a completed task, so the command finishes without waiting.
        mockBranding.Setup(b => b.ClearMspLogoAsync()).Returns(Task.CompletedTask);

        var vm = CreateViewModel(mockBranding.Object);

        await vm.ClearMspLogoCommand.ExecuteAsync(null);

        // The service is called exactly once per execution.
        mockBranding.Verify(b => b.ClearMspLogoAsync(), Times.Once);
        Assert.Null(vm.MspLogoPreview);
    }
}
