/*
 * Lets the user pick sites loaded through SitePickerDialogLogic, filtered by text, size range and
 * kind, and sorted by the clicked column header. All loaded rows live in _allItems, and each
 * filter, sort or select-all change rebuilds the visible list from them through ApplyFilter.
 * Because rows are rebuilt from the same objects, a checked site keeps its check while a filter
 * hides it. SelectedSites reads the checks from every loaded row, including hidden ones, and OK
 * only sets DialogResult.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using SharepointToolbox.Services;
using SharepointToolbox.ViewModels.Dialogs;

namespace SharepointToolbox.Views.Dialogs;

public partial class SitePickerDialog : Window
{
    private readonly SitePickerDialogLogic _logic;
    /// <summary>
    /// Replaced on every load, which drops any checks made before a reload.
    /// </summary>
    private List<SitePickerItem> _allItems = [];
    private ListSortDirection _sortDirection = ListSortDirection.Ascending;
    /// <summary>
    /// Holds a header Tag; the list starts sorted by "Url" ascending.
    /// </summary>
    private string _sortColumn = "Url";

    /// <summary>
    /// Computed on each read as new SiteInfo copies, so it includes checked sites that the current
    /// filter hides.
    /// </summary>
    public IReadOnlyList<SiteInfo> SelectedSites =>
        _allItems.Where(i => i.IsSelected)
            .Select(i => new SiteInfo(i.Url, i.Title)
            {
                StorageUsedMb = i.StorageUsedMb,
                StorageQuotaMb = i.StorageQuotaMb,
                Template = i.Template,
            })
            .ToList();

    public SitePickerDialog(ISiteListService siteListService, Core.Models.TenantProfile profile)
    {
        InitializeComponent();
        _logic = new SitePickerDialogLogic(siteListService, profile);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadSitesAsync();
    }

    private async Task LoadSitesAsync()
    {
        StatusText.Text = TranslationSource.Instance["sitepicker.status.loading"];
        LoadButton.IsEnabled = false;

        try
        {
            // The Progress has no handler, so reports are discarded, and the load cannot be
            // cancelled.
            var load = await _logic.LoadAsync(new Progress<OperationProgress>(), CancellationToken.None);
            _allItems = load.ToList();
            ApplyFilter();
            // Replaces the "shown" count that ApplyFilter just wrote with the total loaded.
            StatusText.Text = string.Format(global::System.Globalization.CultureInfo.CurrentUICulture,
                TranslationSource.Instance["sitepicker.status.loaded"], _allItems.Count);
        }
        catch (InvalidOperationException ex)
        {
            // This exception's message is shown as is; every other exception is wrapped in the
            // localised error text.
            StatusText.Text = ex.Message;
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(global::System.Globalization.CultureInfo.CurrentUICulture,
                TranslationSource.Instance["sitepicker.status.error"], ex.Message);
        }
        finally
        {
            // Re-enabled whether loading succeeded or failed, so the user can retry.
            LoadButton.IsEnabled = true;
        }
    }

    private void ApplyFilter()
    {
        string textFilter = FilterBox.Text.Trim();
        // The values 0 and long.MaxValue are handed to the parse helper as the fallback bounds for
        // the two boxes.
        long parsedMin = SitePickerDialogLogic.ParseLongOrDefault(MinSizeBox.Text, 0);
        long parsedMax = SitePickerDialogLogic.ParseLongOrDefault(MaxSizeBox.Text, long.MaxValue);
        // Falls back to "All" when nothing is selected or the selected item has no string Tag.
        string kindFilter = ((TypeFilter.SelectedItem as ComboBoxItem)?.Tag as string) ?? "All";

        var filtered = SitePickerDialogLogic.ApplyFilter(_allItems, textFilter, parsedMin, parsedMax, kindFilter);
        var sorted = SitePickerDialogLogic.ApplySort(filtered, _sortColumn, _sortDirection);

        // Stored as a list so SelectAll and DeselectAll can enumerate exactly the rows now shown.
        SiteList.ItemsSource = sorted.ToList();

        // The status is left alone before any data is loaded.
        if (_allItems.Count > 0)
            StatusText.Text = string.Format(global::System.Globalization.CultureInfo.CurrentUICulture, TranslationSource.Instance["sitepicker.status.shown"], sorted.Count(), _allItems.Count);
    }

    private void SiteList_ColumnHeaderClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader header) return;
        // The padding header is the empty area to the right of the last column and has no sort
        // key.
        if (header.Role == GridViewColumnHeaderRole.Padding) return;

        string? tag = header.Tag as string;
        if (tag == null || string.IsNullOrEmpty(tag)) return;

        // Clicking Title twice sorts Title ascending and then descending; clicking a different
        // column then restarts at ascending.
        if (_sortColumn == tag)
            _sortDirection = _sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        else
        {
            _sortColumn = tag;
            _sortDirection = ListSortDirection.Ascending;
        }

        ApplyFilter();
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void SizeBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void TypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored until the window has loaded, so a selection made while the window is being built
        // does no filtering.
        if (!IsLoaded) return;
        ApplyFilter();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Only rows passing the current filter are checked; hidden rows keep their state.
        if (SiteList.ItemsSource is IEnumerable<SitePickerItem> visibleItems)
            foreach (var item in visibleItems) item.IsSelected = true;
        // refresh list
        ApplyFilter();
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        if (SiteList.ItemsSource is IEnumerable<SitePickerItem> visibleItems)
            foreach (var item in visibleItems) item.IsSelected = false;
        // refresh list
        ApplyFilter();
    }

    private async void LoadButton_Click(object sender, RoutedEventArgs e) => await LoadSitesAsync();

    /// <summary>
    /// No check requires any site to be selected; the caller reads SelectedSites afterwards.
    /// </summary>
    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
