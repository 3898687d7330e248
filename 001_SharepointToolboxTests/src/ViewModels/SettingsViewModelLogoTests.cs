using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Tabs;
using Xunit;

namespace SharepointToolbox.Tests.ViewModels;

/// <summary>
/// Unit tests for SettingsViewModel MSP logo commands.
/// </summary>
[Trait("Category", "Unit")]
public class SettingsViewModelLogoTests : IDisposable
{
    private readonly string _tempFile;

    public SettingsViewModelLogoTests()
    {
        // Same pattern as the profile tests: get a unique path, then delete the file so settings
        // load from empty.
        _tempFile = Path.GetTempFileName();
        File.Delete(_tempFile);
    }

    public void Dispose()
    {
        // Removes both the settings file and any ".tmp" sibling left when writing it.
        if (File.Exists(_tempFile)) File.Delete(_tempFile);
        if (File.Exists(_tempFile + ".tmp")) File.Delete(_tempFile + ".tmp");
    }

    private SettingsViewModel CreateViewModel(IBrandingService? brandingService = null)
    {
        var repo = new SettingsRepository(_tempFile);
        var svc = new SettingsService(repo);
        // Callers that need to verify branding calls pass their own mock; otherwise a loose mock
        // with default results is used.
        var mockBranding = brandingService ?? new Mock<IBrandingService>().Object;
        var logger = NullLogger<SharepointToolbox.ViewModels.FeatureViewModelBase>.Instance;
        return new SettingsViewModel(svc, mockBranding, new ThemeManager(NullLogger<ThemeManager>.Instance), logger);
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
        // A fresh settings store holds no MSP logo, so there is nothing to preview.
        Assert.Null(vm.MspLogoPreview);
    }

    // ---------------------------------------------------------------------------
    // ClearMspLogo: calls ClearMspLogoAsync and sets preview to null
    // ---------------------------------------------------------------------------

    [Fact]
    public async Task ClearMspLogoCommand_CallsClearMspLogoAsync_AndSetsMspLogoPreviewToNull()
    {
        var mockBranding = new Mock<IBrandingService>();
        // Returning a completed task keeps the awaited call from returning null.
        mockBranding.Setup(b => b.ClearMspLogoAsync()).Returns(Task.CompletedTask);

        var vm = CreateViewModel(mockBranding.Object);

        await vm.ClearMspLogoCommand.ExecuteAsync(null);

        // The clear must call the branding service once, not only empty the preview.
        mockBranding.Verify(b => b.ClearMspLogoAsync(), Times.Once);
        Assert.Null(vm.MspLogoPreview);
    }
}
