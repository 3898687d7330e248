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
