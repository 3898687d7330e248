using Microsoft.SharePoint.Client;
using Serilog;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Adds people to SharePoint site groups, one CSV row at a time. GroupUrl names the site (the
/// connected tenant site when blank) and GroupName the group on it; without a GroupName the Role
/// picks the site's own Owners or Members group, as BulkSiteService does for the sites it creates.
/// </summary>
public class BulkMemberService : IBulkMemberService
{
    public async Task<BulkOperationSummary<BulkMemberRow>> AddMembersAsync(
        ClientContext ctx,
        string clientId,
        IReadOnlyList<BulkMemberRow> rows,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Site groups are reached through the SharePoint context alone, so clientId (kept for the
        // interface) is not needed. Rows run sequentially; a failed row carries its message and
        // the rest go on.
        return await BulkOperationRunner.RunAsync(rows, async (row, idx, token) =>
        {
            var siteCtx = string.IsNullOrWhiteSpace(row.GroupUrl) ? ctx : ctx.Clone(row.GroupUrl.Trim());

            // The user is resolved first, as in BulkSiteService; an unknown site or person fails
            // the row here.
            var user = siteCtx.Web.EnsureUser(row.Email.Trim());
            siteCtx.Load(user);
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, token);

            // An empty Role counts as Member. An unknown group fails the row on the next query.
            var group = !string.IsNullOrWhiteSpace(row.GroupName)
                ? siteCtx.Web.SiteGroups.GetByName(row.GroupName.Trim())
                : row.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase)
                    ? siteCtx.Web.AssociatedOwnerGroup
                    : siteCtx.Web.AssociatedMemberGroup;
            group.Users.AddUser(user);
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, token);
            Log.Information("Added {Email} as {Role} to {Group} at {Site}", row.Email, row.Role, row.GroupName, siteCtx.Url);
        }, progress, ct);
    }
}
