namespace SharepointToolbox.Core.Helpers;

/// <summary>
/// Risk classification for a sharing link. Drives the badge color
/// in the sharing-links UX. Organization view links are low risk; anonymous
/// links are high.
/// </summary>
public enum SharingLinkRisk
{
    /// <summary>Organization view link, or Direct / Existing / Review.</summary>
    Low,

    /// <summary>Organization edit link, Flexible (custom) link, or embedded link.</summary>
    Medium,

    /// <summary>Anonymous link (Anyone with the URL) — either View or Edit.</summary>
    High,

    /// <summary>Link type was empty or unrecognised.</summary>
    Unknown,
}
