using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Searches users in the Azure AD tenant via Microsoft Graph.
/// </summary>
public interface IGraphUserSearchService
{
    /// <param name="clientId">Azure AD application (client) ID.</param>
    /// <param name="query">Search text.</param>
    /// <param name="maxResults">Cap on number of results (default 10).</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<GraphUserResult>> SearchUsersAsync(
        string clientId,
        string query,
        int maxResults = 10,
        CancellationToken ct = default);
}
