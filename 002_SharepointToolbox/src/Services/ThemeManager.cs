/*
 * Switches a WPF application between light and dark palette dictionaries. ApplyMode stores the
 * mode, resolves it to dark or light (for System by reading the Windows personalization registry
 * value), and swaps the palette in the application's merged dictionaries. It subscribes to system
 * preference changes only while the mode is System and reapplies the palette when the effective
 * choice flips. IsDarkActive records the palette last applied, and ThemeChanged fires after each
 * swap.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Windows;

namespace SharepointToolbox.Services;

/// <summary>
/// Service that manages application theme switching between Light, Dark, and System modes.
/// Hot-reloads palette resources without app restart.
/// </summary>
public class ThemeManager
{
    /// <summary>
    /// Absolute pack URIs. ApplyPalette finds the current palette by its file-name suffix, not by
    /// these full strings.
    /// </summary>
    private const string LightPaletteSource = "pack://application:,,,/Themes/LightPalette.xaml";
    private const string DarkPaletteSource = "pack://application:,,,/Themes/DarkPalette.xaml";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private readonly ILogger<ThemeManager> _logger;
    private ThemeMode _mode;
    /// <summary>
    /// Prevents double subscription to the static SystemEvents.UserPreferenceChanged event. While
    /// subscribed, that static event keeps this instance reachable.
    /// </summary>
    private bool _systemSubscribed;

    public event EventHandler? ThemeChanged;

    public ThemeMode Mode => _mode;
    public bool IsDarkActive { get; private set; }

    public ThemeManager(ILogger<ThemeManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Calling this again with System re-reads the registry and reapplies the palette without
    /// adding a second handler.
    /// </summary>
    public void ApplyMode(ThemeMode mode)
    {
        _mode = mode;
        ApplyPalette(ResolveDark(mode));
        EnsureSystemSubscription(mode);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "light" or any other text selects System.
    /// </summary>
    public void ApplyFromString(string? value)
    {
        ThemeMode mode = value switch
        {
            "Light" => ThemeMode.Light,
            "Dark" => ThemeMode.Dark,
            _ => ThemeMode.System,
        };
        ApplyMode(mode);
    }

    private bool ResolveDark(ThemeMode mode)
    {
        return mode switch
        {
            ThemeMode.Light => false,
            ThemeMode.Dark => true,
            _ => ReadSystemPrefersDark(),
        };
    }

    /// <summary>
    /// Falls back to light (false) when the key is missing, the value is not an int, or reading
    /// throws.
    /// </summary>
    private bool ReadSystemPrefersDark()
    {
        try
        {
            // HKCU\...\Themes\Personalize\AppsUseLightTheme: 0 = dark, 1 = light.
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            var value = key?.GetValue("AppsUseLightTheme");
            if (value is int dword)
            {
                return dword == 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read system theme preference, defaulting to light");
        }
        return false;
    }

    private void ApplyPalette(bool dark)
    {
        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        // Palette swap example: replacing in place keeps the palette's position. When no palette
        // is present, it is inserted at index 0, so dictionaries merged later win for any key they
        // also define.
        var newDict = new ResourceDictionary
        {
            Source = new Uri(dark ? DarkPaletteSource : LightPaletteSource, UriKind.Absolute),
        };

        var merged = app.Resources.MergedDictionaries;
        // Find existing palette entry (either Light or Dark) and replace.
        int existingIndex = -1;
        for (int i = 0; i < merged.Count; i++)
        {
            var src = merged[i].Source?.OriginalString ?? string.Empty;
            if (src.EndsWith("LightPalette.xaml", StringComparison.OrdinalIgnoreCase) ||
                src.EndsWith("DarkPalette.xaml", StringComparison.OrdinalIgnoreCase))
            {
                existingIndex = i;
                break;
            }
        }

        if (existingIndex >= 0)
        {
            merged[existingIndex] = newDict;
        }
        else
        {
            merged.Insert(0, newDict);
        }

        IsDarkActive = dark;
        // Fires even when the palette did not change, for example when ApplyMode is called twice
        // with Dark.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureSystemSubscription(ThemeMode mode)
    {
        if (mode == ThemeMode.System && !_systemSubscribed)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _systemSubscribed = true;
        }
        else if (mode != ThemeMode.System && _systemSubscribed)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _systemSubscribed = false;
        }
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only General category changes are considered. The mode check below ignores events that
        // arrive after switching away from System.
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }
        if (_mode != ThemeMode.System)
        {
            return;
        }

        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        // The palette swap runs on the application dispatcher because the resource dictionaries
        // belong to the UI thread.
        app.Dispatcher.BeginInvoke(new Action(() =>
        {
            var darkActive = ReadSystemPrefersDark();
            // Reapplies only when the effective state flipped, so unrelated General changes cause
            // no swap and no ThemeChanged.
            if (darkActive != IsDarkActive)
            {
                ApplyPalette(darkActive);
            }
        }));
    }
}
