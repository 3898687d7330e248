namespace SharepointToolbox.Core.Models;

public record SiteInfo(
    string Url,
    string Title)
{
    public long StorageUsedMb { get; init; }

    public long StorageQuotaMb { get; init; }

    /// <summary>
    /// SharePoint site template id (e.g. "SITEPAGEPUBLISHING#0", "GROUP#0", "STS#3").
    /// Empty when unknown.
    /// </summary>
    public string Template { get; init; } = string.Empty;

    /// <summary>
    /// Kind is recomputed from Template on every read, so an empty or unrecognised template gives
    /// Unknown.
    /// </summary>
    public SiteKind Kind => SiteKindHelper.FromTemplate(Template);
}
