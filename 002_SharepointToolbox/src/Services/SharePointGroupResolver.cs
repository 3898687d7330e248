using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Infrastructure.Auth;
using GraphClientFactory = SharepointToolbox.Infrastructure.Auth.GraphClientFactory;

namespace SharepointToolbox.Services;

/// <summary>
/// Resolves SharePoint group names to member lists using CSOM.
/// For AAD-backed groups (AAD OID prefix in login name), additionally calls Graph
/// transitive members endpoint to expand nested AAD group membership.
/// </summary>
public class SharePointGroupResolver : ISharePointGroupResolver
{
    private readonly GraphClientFactory _graphClientFactory;

    public SharePointGroupResolver(GraphClientFactory graphClientFactory)
    {
        _graphClientFactory = graphClientFactory;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>> ResolveGroupsAsync(
        ClientContext ctx,
        string clientId,
        IReadOnlyList<string> groupNames,
        CancellationToken ct)
    {
        // Keys ignore case, so group names differing only in case share one entry and the later
        // one wins.
        var resolved = new Dictionary<string, IReadOnlyList<ResolvedMember>>(StringComparer.OrdinalIgnoreCase);

        // Lazy Graph client: only created when an AAD-backed group is actually
        // encountered, so pure-local SP group memberships never trigger a Graph
        // consent prompt. If Graph consent is unavailable,
        // ResolveAadGroupAsync swallows the exception and yields empty.
        GraphServiceClient? graphClient = null;

        foreach (var groupName in groupNames)
        {
            // Dedup repeated members within this group (a user can be listed directly and through
            // a directory group); a user in many groups is listed in each.
            var seenLogins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Each group takes two round trips: one to resolve the group, one to load its users.
            var group = ctx.Web.SiteGroups.GetByName(groupName);
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, null, ct);
            ctx.Load(group.Users);
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, null, ct);

            var members = new List<ResolvedMember>();

            foreach (var user in group.Users)
            {
                // Cancellation stops the user loop quietly, leaving this group's list partial
                // instead of throwing.
                if (ct.IsCancellationRequested) break;

                // Falls back to the login name when email is null or empty (as SharePoint reports an
                // account without mail), so accounts without mail are still deduplicated.
                string upn = (string.IsNullOrEmpty(user.Email) ? user.LoginName : user.Email) ?? "Unknown";

                // AAD groups within SharePoint have login names like:
                // "c:0t.c|tenant|GUID" where GUID is the AAD Object ID
                if (IsAadGroup(user.LoginName))
                {
                    string aadGroupId = ExtractAadGroupId(user.LoginName);
                    // Created at most once, on the first directory group, and reused for the rest.
                    graphClient ??= await _graphClientFactory.CreateClientAsync(clientId);
                    var nestedMembers = await ResolveAadGroupAsync(graphClient, aadGroupId, ct);
                    foreach (var m in nestedMembers)
                    {
                        if (seenLogins.Add(m.Login))
                            members.Add(m);
                    }
                }
                else
                {
                    if (seenLogins.Add(upn))
                        members.Add(new ResolvedMember(user.Title ?? upn, upn));
                }
            }

            resolved[groupName] = members;
        }

        return resolved;
    }

    /// <summary>
    /// Returns true when the SP user login name indicates an AAD group object.
    /// AAD groups in SP are stored as "c:0t.c|{tenant}|{aadObjectId}".
    /// </summary>
    internal static bool IsAadGroup(string login) =>
        login.StartsWith("c:0t.c|", StringComparison.OrdinalIgnoreCase);

    /// <summary>Extracts the AAD Object ID (GUID) from a claims-encoded group login name.</summary>
    internal static string ExtractAadGroupId(string login)
    {
        // Format: "c:0t.c|{tenant}|{aadObjectId}" — last pipe-separated segment is the OID
        int lastPipe = login.LastIndexOf('|');
        // Without a pipe the whole login is returned unchanged.
        return lastPipe >= 0 ? login[(lastPipe + 1)..] : login;
    }

    /// <summary>
    /// Strips the "c:0t.c|..." claims prefix from a SP user login to get the bare email/UPN.
    /// Falls back to the original string if no pipe character is found.
    /// </summary>
    internal static string StripClaims(string login)
    {
        int lastPipe = login.LastIndexOf('|');
        return lastPipe >= 0 ? login[(lastPipe + 1)..] : login;
    }

    /// <summary>
    /// Calls Graph transitive members endpoint for an AAD group and returns all nested users.
    /// Returns empty on any error — missing Graph consent is non-fatal (logged as warning).
    /// </summary>
    private static async Task<IEnumerable<ResolvedMember>> ResolveAadGroupAsync(
        GraphServiceClient graphClient,
        string aadGroupId,
        CancellationToken ct)
    {
        try
        {
            var response = await graphClient.Groups[aadGroupId]
                .TransitiveMembers
                .GraphUser
                .GetAsync(config =>
                {
                    config.QueryParameters.Select = ["displayName", "userPrincipalName"];
                    // Asks for up to 999 users per page; the page iterator then fetches the
                    // remaining pages.
                    config.QueryParameters.Top = 999;
                }, ct);

            if (response?.Value is null)
                return [];

            var members = new List<ResolvedMember>();
            var pageIterator = PageIterator<Microsoft.Graph.Models.User, UserCollectionResponse>
                .CreatePageIterator(graphClient, response, user =>
                {
                    // Returning false stops the iterator, so a cancelled call returns the members
                    // gathered so far.
                    if (ct.IsCancellationRequested) return false;
                    members.Add(new ResolvedMember(
                        user.DisplayName ?? user.UserPrincipalName ?? "Unknown",
                        user.UserPrincipalName ?? string.Empty));
                    return true;
                });
            await pageIterator.IterateAsync(ct);
            return members;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation is not taken for a consent failure and turned into an empty
            // list.
            throw;
        }
        catch (Exception ex)
        {
            // Graceful degradation: missing GroupMember.Read.All → empty list, warning logged.
            Serilog.Log.Warning("Could not resolve AAD group '{Id}' transitively: {Error}", aadGroupId, ex.Message);
            return [];
        }
    }
}
