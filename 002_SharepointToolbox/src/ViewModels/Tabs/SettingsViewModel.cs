/*
 * Backs the settings tab. Each bound property stores its value, raises a change notification, then
 * starts an unawaited task that applies and saves the value through SettingsService, ThemeManager
 * or TranslationSource. LoadAsync fills the fields directly and raises the notifications itself,
 * so loading stored settings neither saves them again nor re-applies theme and language. Errors in
 * these background tasks show up only as StatusMessage text. The MSP logo is held as a data URI
 * string for the preview.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;

namespace SharepointToolbox.ViewModels.Tabs;

public class SettingsViewModel : FeatureViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly IBrandingService _brandingService;
    private readonly ThemeManager _themeManager;

    /// <summary>
    /// These defaults stay in place until LoadAsync replaces them with the stored settings.
    /// </summary>
    private string _selectedLanguage = "en";
    private string _dataFolder = string.Empty;
    private bool _autoTakeOwnership;
    private string _selectedTheme = "System";
    private string? _mspLogoPreview;

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Assigning the current value again raises no notification and starts no apply or
            // save.
            if (_selectedLanguage == value) return;
            _selectedLanguage = value;
            OnPropertyChanged(nameof(SelectedLanguage));
            // The task is discarded, so the setter returns before the change is saved; exceptions
            // are caught inside ApplyLanguageAsync.
            _ = ApplyLanguageAsync(value);
        }
    }

    public string DataFolder
    {
        get => _dataFolder;
        set
        {
            if (_dataFolder == value) return;
            _dataFolder = value;
            OnPropertyChanged(nameof(DataFolder));
            // The lambda captures this call's value, so the save writes the folder as it was when
            // this setter ran.
            _ = SaveAsync(() => _settingsService.SetDataFolderAsync(value));
        }
    }

    public string SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            if (_selectedTheme == value) return;
            _selectedTheme = value;
            OnPropertyChanged(nameof(SelectedTheme));
            _ = ApplyThemeAsync(value);
        }
    }

    public bool AutoTakeOwnership
    {
        get => _autoTakeOwnership;
        set
        {
            if (_autoTakeOwnership == value) return;
            _autoTakeOwnership = value;
            OnPropertyChanged(nameof(AutoTakeOwnership));
            _ = SaveAsync(() => _settingsService.SetAutoTakeOwnershipAsync(value));
        }
    }

    public string? MspLogoPreview
    {
        get => _mspLogoPreview;
        // There is no equality check here, so every assignment raises a notification, including
        // setting null to null.
        private set
        {
            _mspLogoPreview = value;
            OnPropertyChanged(nameof(MspLogoPreview));
        }
    }

    public RelayCommand BrowseFolderCommand { get; }
    public IAsyncRelayCommand BrowseMspLogoCommand { get; }
    public IAsyncRelayCommand ClearMspLogoCommand { get; }

    public SettingsViewModel(
        SettingsService settingsService,
        IBrandingService brandingService,
        ThemeManager themeManager,
        ILogger<FeatureViewModelBase> logger)
        : base(logger)
    {
        _settingsService = settingsService;
        _brandingService = brandingService;
        _themeManager = themeManager;

        BrowseFolderCommand = new RelayCommand(BrowseFolder);
        BrowseMspLogoCommand = new AsyncRelayCommand(BrowseMspLogoAsync);
        ClearMspLogoCommand = new AsyncRelayCommand(ClearMspLogoAsync);
    }

    public async Task LoadAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();

        // Setting fields instead of properties keeps the setters from re-saving what was just
        // read.
        _selectedLanguage = settings.Lang;
        _dataFolder = settings.DataFolder;
        _autoTakeOwnership = settings.AutoTakeOwnership;
        _selectedTheme = settings.Theme;

        OnPropertyChanged(nameof(SelectedLanguage));
        OnPropertyChanged(nameof(DataFolder));
        OnPropertyChanged(nameof(AutoTakeOwnership));
        OnPropertyChanged(nameof(SelectedTheme));

        var logo = await _brandingService.GetMspLogoAsync();
        // For example, MimeType "image/png" with Base64 "AAA" gives "data:image/png;base64,AAA";
        // with no stored logo the preview is null.
        MspLogoPreview = logo is not null
            ? $"data:{logo.MimeType};base64,{logo.Base64}"
            : null;
    }

    private async Task ApplyThemeAsync(string mode)
    {
        try
        {
            // The theme is applied before it is saved, so if ApplyFromString throws, the new mode
            // is not saved.
            _themeManager.ApplyFromString(mode);
            await _settingsService.SetThemeAsync(mode);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>A failed save is reported through StatusMessage, as the theme and language are.</summary>
    private async Task SaveAsync(Func<Task> save)
    {
        try
        {
            await save();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private async Task ApplyLanguageAsync(string code)
    {
        try
        {
            // The CultureInfo constructor throws for a culture name it does not recognise, so the
            // culture is not changed and the code is not saved.
            TranslationSource.Instance.CurrentCulture = new CultureInfo(code);
            await _settingsService.SetLanguageAsync(code);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private void BrowseFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select data output folder",
            InitialDirectory = string.IsNullOrEmpty(_dataFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : _dataFolder
        };

        if (dialog.ShowDialog() == true)
        {
            // Assigning through the property, not the field, starts the save.
            DataFolder = dialog.FolderName;
        }
    }

    private async Task BrowseMspLogoAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select MSP logo",
            Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };

        // Cancelling the dialog leaves the current logo and preview unchanged.
        if (dialog.ShowDialog() != true) return;

        try
        {
            var logo = await _brandingService.ImportLogoAsync(dialog.FileName);
            await _brandingService.SaveMspLogoAsync(logo);
            // The preview changes only after both the import and the save have succeeded.
            MspLogoPreview = $"data:{logo.MimeType};base64,{logo.Base64}";
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private async Task ClearMspLogoAsync()
    {
        await _brandingService.ClearMspLogoAsync();
        // The preview is cleared only after the stored logo has been removed.
        MspLogoPreview = null;
    }

    /// <summary>
    /// Settings take effect through the property setters, so this override always throws
    /// NotSupportedException.
    /// </summary>
    protected override Task RunOperationAsync(
        CancellationToken ct,
        IProgress<Core.Models.OperationProgress> progress)
        => throw new NotSupportedException("Settings tab does not have a run operation.");
}
