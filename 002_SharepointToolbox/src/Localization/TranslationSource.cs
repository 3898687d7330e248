using System.ComponentModel;
using System.Globalization;

namespace SharepointToolbox.Localization;

/// <summary>
/// Provides runtime localization by exposing string lookups on the C# compiled resource manager
/// with active culture switching and automatic UI refresh notifications via INotifyPropertyChanged.
/// Use this as the XAML binding source: TranslationSource.Instance[key].
/// The Instance property updates all bound UI elements when CurrentCulture changes.
/// </summary>
public class TranslationSource : INotifyPropertyChanged
{
    /// <summary>
    /// Same ResourceManager as the Strings properties, so indexer lookups and typed lookups read
    /// identical resources.
    /// </summary>
    private System.Resources.ResourceManager _resourceManager = Strings.ResourceManager;
    private CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Indexer: TranslationSource.Instance[key] -> resource string for UI binding.
    /// Returns the key wrapped in brackets if missing (fallback strategy to aid debugging).
    /// </summary>
    public string this[string key] =>
        _resourceManager.GetString(key, _currentCulture) ?? $"[{key}]";

    /// <summary>
    /// Gets or sets the active culture. Setting fires PropertyChanged("") with empty string
    /// so all binds to Instance[key] re-evaluate and update the UI.
    /// </summary>
    public CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            // Skipping an unchanged culture avoids resetting the thread culture and making every
            // bound string re-evaluate for nothing.
            if (Equals(_currentCulture, value))
                return;

            _currentCulture = value;
            // Strings properties pass Strings.Culture. When that is null, ResourceManager falls
            // back to this thread's CurrentUICulture, so the typed accessors follow the switch
            // too. Other threads are not affected.
            Thread.CurrentThread.CurrentUICulture = value;

            // Fire PropertyChanged on the indexer so all bindings refresh.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Singleton instance, referenced by XAML as Instance.
    /// </summary>
    public static readonly TranslationSource Instance = new TranslationSource();

    private TranslationSource()
    {
        // Private constructor prevents external instantiation.
    }
}
