using CommunityToolkit.Mvvm.ComponentModel;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Views.Dialogs;

/// <summary>
/// One row of the site picker: the five site fields it shows, and the tick the user sets.
/// </summary>
public partial class SitePickerItem : ObservableObject
{
    public SitePickerItem(string url, string title, long storageUsedMb, long storageQuotaMb, string template)
    {
        Url = url;
        Title = title;
        StorageUsedMb = storageUsedMb;
        StorageQuotaMb = storageQuotaMb;
        Template = template;
    }

    public string Url { get; }
    public string Title { get; }
    public long StorageUsedMb { get; }
    public long StorageQuotaMb { get; }
    public string Template { get; }

    /// <summary>Computed from Template, as in SiteInfo.</summary>
    public SiteKind Kind => SiteKindHelper.FromTemplate(Template);

    /// <summary>Localized on each read, in the current language.</summary>
    public string KindDisplay => SiteKindHelper.DisplayName(Kind);

    /// <summary>Raises PropertyChanged, so the row's checkbox follows Select all / Deselect all.</summary>
    [ObservableProperty]
    private bool _isSelected;
}
