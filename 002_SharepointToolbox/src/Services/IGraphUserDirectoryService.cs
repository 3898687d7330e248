using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Fetches all tenant users from Microsoft Graph for the User Access Audit feature.
/// </summary>
public interface IGraphUserDirectoryService
{
    /// <summary>
    /// Fetches all tenant users from Microsoft Graph.
    /// </summary>
    /// <param name="clientId">Azure AD application (client) ID.</param>
    /// <param name="includeGuests">True = include guest users; False = members only.</param>
    /// <param name="progress">Optional progress reporter for the cumulative user count.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<GraphDirectoryUser>> GetUsersAsync(
        string clientId,
        bool includeGuests = false,
        IProgress<int>? progress = null,
        CancellationToken ct = default);
}
