/*
 * Loads the tenant's enabled user accounts from Microsoft Graph and maps each one to a
 * GraphDirectoryUser. GetUsersAsync builds a fresh Graph client for the given client id and
 * requests the first page with a filter, a reduced field set and a large page size. A PageIterator
 * then follows the later pages, mapping and collecting each user into one shared list and
 * reporting the running total. Cancellation is checked both inside the per-user callback and by
 * the iterator's token.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;
using GraphClientFactory = SharepointToolbox.Infrastructure.Auth.GraphClientFactory;

namespace SharepointToolbox.Services;

/// <summary>
/// Pulls the full tenant user directory via Microsoft Graph GET /users.
/// Requires User.Read.All.
/// Deliberately separate from GraphUserLookupService (which is per-user and cached).
/// </summary>
public class GraphUserDirectoryService : IGraphUserDirectoryService
{
    private readonly GraphClientFactory _graphClientFactory;

    public GraphUserDirectoryService(GraphClientFactory graphClientFactory)
        => _graphClientFactory = graphClientFactory;

    public async Task<IReadOnlyList<GraphDirectoryUser>> GetUsersAsync(
        string clientId,
        bool includeGuests = false,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        var graphClient = await _graphClientFactory.CreateClientAsync(clientId, ct);

        var response = await graphClient.Users.GetAsync(config =>
        {
            // Disabled accounts are always filtered out; guests get in only when the userType
            // clause is dropped.
            config.QueryParameters.Filter = includeGuests
                ? "accountEnabled eq true"
                : "accountEnabled eq true and userType eq 'Member'";
            config.QueryParameters.Select = [
                "displayName", "userPrincipalName", "mail",
                "department", "jobTitle", "userType"
            ];
            // 999 users per page keeps round trips few; the iterator still fetches every remaining
            // page.
            config.QueryParameters.Top = 999;
        }, ct);

        if (response is null) return [];

        var results = new List<GraphDirectoryUser>();

        var iterator = PageIterator<Microsoft.Graph.Models.User, UserCollectionResponse>
            .CreatePageIterator(
                graphClient,
                response,
                user =>
                {
                    // Returning false halts the iterator, so no more users are added once
                    // cancellation is requested.
                    if (ct.IsCancellationRequested) return false;
                    results.Add(MapUser(user));
                    // The progress value is a cumulative count of mapped users, not a percentage,
                    // because the total is never requested.
                    progress?.Report(results.Count);
                    return true;
                });

        await iterator.IterateAsync(ct);
        return results;
    }

    /// <summary>
    /// DisplayName falls back to the UPN, then to an empty string, so it is never null; the other
    /// optional fields stay null.
    /// </summary>
    internal static GraphDirectoryUser MapUser(Microsoft.Graph.Models.User user)
        => new(
            DisplayName:       user.DisplayName ?? user.UserPrincipalName ?? string.Empty,
            UserPrincipalName: user.UserPrincipalName ?? string.Empty,
            Mail:              user.Mail,
            Department:        user.Department,
            JobTitle:          user.JobTitle,
            UserType:          user.UserType);
}
