using CommunityToolkit.Mvvm.Messaging.Messages;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Core.Messages;

/// <summary>
/// Fired when the global site collection changes.
///
/// Payload carries the new <see cref="Models.SiteInfo"/> list so
/// subscribers don't have to re-query the source collection.
/// </summary>
public sealed class GlobalSitesChangedMessage : ValueChangedMessage<IReadOnlyList<SiteInfo>>
{
    /// <summary>
    /// The list is passed through as given, so subscribers read the same instance the sender built
    /// and should not expect a private copy.
    /// </summary>
    public GlobalSitesChangedMessage(IReadOnlyList<SiteInfo> sites) : base(sites) { }
}
