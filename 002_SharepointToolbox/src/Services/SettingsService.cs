using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Persistence;

namespace SharepointToolbox.Services;

/// <summary>
/// Thin service wrapper over <see cref="SettingsRepository"/>.
/// Exposes named mutation methods so callers never construct an <see cref="AppSettings"/> object directly.
/// </summary>
public class SettingsService
{
    private readonly SettingsRepository _repository;

    public SettingsService(SettingsRepository repository)
    {
        _repository = repository;
    }

    /// <summary>Loads and returns application settings. Thin delegation to <see cref="SettingsRepository.LoadAsync"/>.</summary>
    public Task<AppSettings> GetSettingsAsync() => _repository.LoadAsync();

    /// <summary>Persists the UI language preference.</summary>
    public async Task SetLanguageAsync(string cultureCode)
    {
        // Comparison ignores case, so "EN" passes and is stored as given.
        if (!SupportedLanguages.Contains(cultureCode))
            throw new ArgumentException(
                $"Unsupported language code '{cultureCode}'. Supported: en, fr.",
                nameof(cultureCode));

        // Each setter reloads before saving so only one field changes, but two concurrent setters
        // can still overwrite each other's change.
        var settings = await _repository.LoadAsync();
        settings.Lang = cultureCode;
        await _repository.SaveAsync(settings);
    }

    /// <summary>Persists the user-chosen data export folder. Pass empty string to clear.</summary>
    public async Task SetDataFolderAsync(string path)
    {
        var settings = await _repository.LoadAsync();
        // Stored as given, with no check that the folder exists.
        settings.DataFolder = path;
        await _repository.SaveAsync(settings);
    }

    /// <summary>Persists the global auto-take-ownership default.</summary>
    public async Task SetAutoTakeOwnershipAsync(bool enabled)
    {
        var settings = await _repository.LoadAsync();
        settings.AutoTakeOwnership = enabled;
        await _repository.SaveAsync(settings);
    }

    /// <summary>Persists the user theme preference. Must be one of: System, Light, Dark.</summary>
    public async Task SetThemeAsync(string mode)
    {
        // Matched case-sensitively, unlike language codes, so "dark" is rejected.
        if (mode is not ("System" or "Light" or "Dark"))
            throw new ArgumentException(
                $"Unsupported theme '{mode}'. Supported: System, Light, Dark.",
                nameof(mode));

        var settings = await _repository.LoadAsync();
        settings.Theme = mode;
        await _repository.SaveAsync(settings);
    }

    private static readonly HashSet<string> SupportedLanguages =
        new(StringComparer.OrdinalIgnoreCase) { "en", "fr" };
}
