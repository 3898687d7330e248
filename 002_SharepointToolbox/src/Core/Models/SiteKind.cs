using SharepointToolbox.Localization;

namespace SharepointToolbox.Core.Models;

/// <summary>
/// Unknown is the default value.
/// </summary>
public enum SiteKind
{
    Unknown,
    TeamSite,
    CommunicationSite,
    Classic,
}

public static class SiteKindHelper
{
    /// <summary>
    /// Maps SharePoint web templates to a friendly kind:
    ///   GROUP#0                -> TeamSite (has M365 group)
    ///   SITEPAGEPUBLISHING#0   -> CommunicationSite
    ///   STS#*                  -> Classic
    /// </summary>
    public static SiteKind FromTemplate(string? template)
    {
        // Null and empty both map to Unknown before any prefix is tested.
        if (string.IsNullOrEmpty(template)) return SiteKind.Unknown;
        // Only the prefix before '#' is compared, ignoring case, so any configuration number after
        // it maps to the same kind.
        if (template.StartsWith("GROUP#", StringComparison.OrdinalIgnoreCase)) return SiteKind.TeamSite;
        if (template.StartsWith("SITEPAGEPUBLISHING#", StringComparison.OrdinalIgnoreCase)) return SiteKind.CommunicationSite;
        if (template.StartsWith("STS#", StringComparison.OrdinalIgnoreCase)) return SiteKind.Classic;
        return SiteKind.Unknown;
    }

    /// <summary>Localized display name for a given <see cref="SiteKind"/>.</summary>
    public static string DisplayName(SiteKind kind)
    {
        // Unknown and any value added to the enum later fall through to the "other" key.
        var key = kind switch
        {
            SiteKind.TeamSite => "sitepicker.kind.teamsite",
            SiteKind.CommunicationSite => "sitepicker.kind.communication",
            SiteKind.Classic => "sitepicker.kind.classic",
            _ => "sitepicker.kind.other"
        };
        return TranslationSource.Instance[key];
    }
}
