using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Enumerates the members of SharePoint permission groups.
/// All methods take the <c>ClientContext</c> as a parameter.
/// </summary>
public interface ISharePointGroupResolver
{
    /// <summary>
    /// Bulk-resolve one or more groups. Returns a dictionary keyed by
    /// group name.
    /// </summary>
    /// <param name="ctx">SharePoint client context.</param>
    /// <param name="clientId">Azure AD app client ID.</param>
    /// <param name="groupNames">Group names to resolve.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>> ResolveGroupsAsync(
        ClientContext ctx,
        string clientId,
        IReadOnlyList<string> groupNames,
        CancellationToken ct);
}
