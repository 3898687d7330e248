/*
 * Fetches the sites for one tenant profile and turns them into picker rows, then offers static
 * helpers that filter, sort and parse text input for the site picker dialog. LoadAsync is the only
 * member that uses instance state. ApplyFilter and ApplySort return lazy LINQ sequences that can
 * be chained, so no work is done until the caller enumerates the result.
 */
using System.ComponentModel;
using System.Globalization;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Services;
using SharepointToolbox.Views.Dialogs;

namespace SharepointToolbox.ViewModels.Dialogs;

public class SitePickerDialogLogic
{
    private readonly ISiteListService _siteListService;
    private readonly TenantProfile _profile;

    public SitePickerDialogLogic(ISiteListService siteListService, TenantProfile profile)
    {
        _siteListService = siteListService;
        _profile = profile;
    }

    /// <summary>
    /// The projected rows are materialised with ToList, so callers can enumerate, filter and
    /// re-sort them many times without calling the service again.
    /// </summary>
    public async Task<IReadOnlyList<SitePickerItem>> LoadAsync(
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var sites = await _siteListService.GetSitesAsync(_profile, progress, ct);
        return sites.Select(s => new SitePickerItem(s.Url, s.Title, s.StorageUsedMb, s.StorageQuotaMb, s.Template)).ToList();
    }

    /// <summary>
    /// Each filter only wraps the sequence. A null or empty text skips the text match. The size
    /// range always applies and includes both ends, so minMb 0 and maxMb 100 keep a 100 MB site but
    /// drop a 101 MB site. An empty kindFilter, or "All", keeps every kind.
    /// </summary>
    public static IEnumerable<SitePickerItem> ApplyFilter(
        IEnumerable<SitePickerItem> items,
        string text,
        long minMb,
        long maxMb,
        string? kindFilter)
    {
        var result = items;

        if (!string.IsNullOrEmpty(text))
        {
            result = result.Where(i =>
                i.Url.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                i.Title.Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        result = result.Where(i => i.StorageUsedMb >= minMb && i.StorageUsedMb <= maxMb);

        if (!string.IsNullOrEmpty(kindFilter) && kindFilter != "All")
        {
            // The Kind value's string form must match kindFilter exactly, because == on strings is
            // ordinal and case-sensitive.
            result = result.Where(i => i.Kind.ToString() == kindFilter);
        }

        return result;
    }

    public static IEnumerable<SitePickerItem> ApplySort(
        IEnumerable<SitePickerItem> items,
        string column,
        ListSortDirection direction)
    {
        var asc = direction == ListSortDirection.Ascending;
        // The "Kind" column sorts by KindDisplay rather than Kind. An unknown column name returns
        // the items unsorted, in their incoming order.
        return column switch
        {
            "Title"         => asc ? items.OrderBy(i => i.Title)         : items.OrderByDescending(i => i.Title),
            "Url"           => asc ? items.OrderBy(i => i.Url)           : items.OrderByDescending(i => i.Url),
            "Kind"          => asc ? items.OrderBy(i => i.KindDisplay)   : items.OrderByDescending(i => i.KindDisplay),
            "StorageUsedMb" => asc ? items.OrderBy(i => i.StorageUsedMb) : items.OrderByDescending(i => i.StorageUsedMb),
            "IsSelected"    => asc ? items.OrderBy(i => i.IsSelected)    : items.OrderByDescending(i => i.IsSelected),
            _               => items,
        };
    }

    /// <summary>
    /// Blank text, or text that is not a plain integer, yields fallback. " 42 " trims to 42, while
    /// "1,000" and values outside the long range fail TryParse and also give fallback.
    /// </summary>
    public static long ParseLongOrDefault(string? text, long fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;

        return long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var val)
            ? val
            : fallback;
    }
}
