/*
 * Finds tenant users whose display name, mail or UPN starts with the query text and returns up to
 * maxResults of them, sorted by display name. Only the first response page is read.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using SharepointToolbox.Infrastructure.Auth;
using GraphClientFactory = SharepointToolbox.Infrastructure.Auth.GraphClientFactory;

namespace SharepointToolbox.Services;

public class GraphUserSearchService : IGraphUserSearchService
{
    private readonly GraphClientFactory _graphClientFactory;

    public GraphUserSearchService(GraphClientFactory graphClientFactory)
        => _graphClientFactory = graphClientFactory;

    public async Task<IReadOnlyList<GraphUserResult>> SearchUsersAsync(
        string clientId, string query, int maxResults = 10,
        CancellationToken ct = default)
    {
        // Null, blank or one-character queries return an empty list without calling Graph, e.g.
        // "a" gives [].
        if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
            return [];

        var graphClient = await _graphClientFactory.CreateClientAsync(clientId, ct);

        // Doubling single quotes keeps the text inside the OData string literal: O'Brien becomes
        // O''Brien.
        var escapedQuery = query.Replace("'", "''");
        var response = await graphClient.Users.GetAsync(config =>
        {
            config.QueryParameters.Filter =
                $"startsWith(displayName,'{escapedQuery}') or startsWith(mail,'{escapedQuery}') or startsWith(userPrincipalName,'{escapedQuery}')";
            config.QueryParameters.Select = ["displayName", "userPrincipalName", "mail"];
            config.QueryParameters.Top = maxResults;
            config.QueryParameters.Orderby = ["displayName"];
            // The eventual-consistency header together with $count lets Graph run this combined
            // filter and orderby as an advanced query.
            config.Headers.Add("ConsistencyLevel", "eventual");
            config.QueryParameters.Count = true;
        }, ct);

        if (response?.Value is null)
            return [];

        // A user without a display name is shown by UPN, or by "Unknown" when both are missing.
        return response.Value
            .Select(u => new GraphUserResult(
                DisplayName:       u.DisplayName ?? u.UserPrincipalName ?? "Unknown",
                UserPrincipalName: u.UserPrincipalName ?? string.Empty,
                Mail:              u.Mail))
            .ToList();
    }
}
