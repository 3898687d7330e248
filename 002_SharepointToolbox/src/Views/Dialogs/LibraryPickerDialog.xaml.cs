/*
 * Shows the document libraries returned by the version-cleanup service as a checklist and reports
 * the checked titles to the caller. The constructor binds the list to an observable collection and
 * defers loading until the window's Loaded event. Each loaded row is subscribed so that every
 * selection change re-evaluates whether OK is enabled. OK copies the checked titles into
 * SelectedLibraryTitles and sets DialogResult to true; closing detaches the row handlers.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;

namespace SharepointToolbox.Views.Dialogs;

public partial class LibraryPickerDialog : Window
{
    /// <summary>
    /// Declared nullable, but the constructor always assigns it, so LoadAsync dereferences it with
    /// the null-forgiving operator.
    /// </summary>
    private readonly ClientContext? _ctx;
    private readonly IVersionCleanupService _libraryLister;
    private readonly ObservableCollection<LibraryItem> _items = new();

    /// <summary>
    /// Stays empty unless OK is clicked; Cancel leaves it empty.
    /// </summary>
    public IReadOnlyList<string> SelectedLibraryTitles { get; private set; } = Array.Empty<string>();

    public LibraryPickerDialog(
        ClientContext ctx,
        IVersionCleanupService libraryLister,
        IReadOnlyCollection<string>? preselected = null)
    {
        InitializeComponent();
        _ctx = ctx;
        _libraryLister = libraryLister;
        LibrariesList.ItemsSource = _items;
        // A null preselection becomes an empty one, so no row starts checked.
        Loaded += async (_, _) => await LoadAsync(preselected ?? Array.Empty<string>());
    }

    private async Task LoadAsync(IReadOnlyCollection<string> preselected)
    {
        try
        {
            var titles = await _libraryLister.ListLibraryTitlesAsync(_ctx!, CancellationToken.None);
            // Matching ignores case, so a preselected "documents" checks a library titled
            // "Documents".
            var preselectedSet = new HashSet<string>(preselected, StringComparer.OrdinalIgnoreCase);
            foreach (var title in titles)
            {
                var item = new LibraryItem { Title = title, IsSelected = preselectedSet.Contains(title) };
                item.PropertyChanged += OnItemChanged;
                _items.Add(item);
            }

            StatusText.Text = string.Format(TranslationSource.Instance["librarypicker.loaded"], _items.Count);
            // If no title matched the preselection, OK stays disabled until the user checks a row.
            UpdateOkEnabled();
        }
        catch (Exception ex)
        {
            // Caught here because the Loaded handler is an async void lambda, where an escaping
            // exception would reach no caller.
            StatusText.Text = $"Error: {ex.Message}";
        }
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LibraryItem.IsSelected))
            UpdateOkEnabled();
    }

    private void UpdateOkEnabled()
    {
        // Any on an empty list is false, so with no libraries OK is disabled.
        OkButton.IsEnabled = _items.Any(i => i.IsSelected);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Each setter that changes a value raises PropertyChanged, so UpdateOkEnabled runs once
        // per changed row.
        foreach (var item in _items)
            item.IsSelected = true;
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _items)
            item.IsSelected = false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Materialised in list order, so later edits to the rows do not change the result.
        SelectedLibraryTitles = _items.Where(i => i.IsSelected).Select(i => i.Title).ToList();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        foreach (var item in _items)
            item.PropertyChanged -= OnItemChanged;
        base.OnClosed(e);
    }

    /// <summary>
    /// Row model for one library; the checkbox binding and OnItemChanged both rely on its change
    /// notification.
    /// </summary>
    public class LibraryItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Title { get; init; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping equal values means Select All on rows that are already checked raises
                // no events.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
