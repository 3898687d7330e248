/*
 * Creates SharePoint Team or Communication sites from rows, one row at a time through
 * BulkOperationRunner, which then tracks per-row success or failure. Each row is routed by its
 * Type to a creator that builds the site from the admin context, then loads the new site's URL.
 * Owners and members are then added one email at a time. A failure adding one person is only
 * logged, so the row still counts as a success. An exception while creating the site fails that
 * row, and cancellation stops the whole batch.
 */
using PnP.Framework.Sites;
using Serilog;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

public class BulkSiteService : IBulkSiteService
{
    /// <summary>
    /// No maxConcurrency is passed, so the runner uses its default of 1 and works sequentially, and
    /// every row shares the single adminCtx. The same progress sink receives both the runner's
    /// per-row counts and the creators' own status messages.
    /// </summary>
    public async Task<BulkOperationSummary<BulkSiteRow>> CreateSitesAsync(
        Microsoft.SharePoint.Client.ClientContext adminCtx,
        IReadOnlyList<BulkSiteRow> rows,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        return await BulkOperationRunner.RunAsync(rows, async (row, idx, token) =>
        {
            var siteUrl = await CreateSingleSiteAsync(adminCtx, row, progress, token);
            Log.Information("Created site: {Name} ({Type}) at {Url}", row.Name, row.Type, siteUrl);
        }, progress, ct);
    }

    // ── Single site creation ──

    private static async Task<string> CreateSingleSiteAsync(
        Microsoft.SharePoint.Client.ClientContext adminCtx,
        BulkSiteRow row,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Type is compared without regard to case, so "team" and "TEAM" both match. Any other
        // value throws, and the runner records that row as failed with the exception message.
        if (row.Type.Equals("Team", StringComparison.OrdinalIgnoreCase))
        {
            return await CreateTeamSiteAsync(adminCtx, row, progress, ct);
        }
        else if (row.Type.Equals("Communication", StringComparison.OrdinalIgnoreCase))
        {
            return await CreateCommunicationSiteAsync(adminCtx, row, progress, ct);
        }
        else
        {
            throw new InvalidOperationException($"Unknown site type: {row.Type}. Expected 'Team' or 'Communication'.");
        }
    }

    private static async Task<string> CreateTeamSiteAsync(
        Microsoft.SharePoint.Client.ClientContext adminCtx,
        BulkSiteRow row,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // For Team sites the owners are supplied in the creation request itself. An empty or blank
        // Owners value therefore throws here, before any call to SharePoint.
        var owners = ParseEmails(row.Owners);
        var members = ParseEmails(row.Members);

        if (owners.Count == 0)
            throw new InvalidOperationException($"Team site '{row.Name}' requires at least one owner.");

        // Alias is passed as given and is not sanitized on this path. IsPublic false requests a
        // private site.
        var creationInfo = new TeamSiteCollectionCreationInformation
        {
            DisplayName = row.Name,
            Alias = row.Alias,
            Description = string.Empty,
            IsPublic = false,
            Owners = owners.ToArray()
        };

        progress.Report(new OperationProgress(0, 0, $"Creating Team site: {row.Name}...", IsIndeterminate: false));

        // Disposing siteCtx when the method returns releases the new site's context. Web.Url is
        // loaded and executed so that the URL reported is the one SharePoint assigned.
        using var siteCtx = await Microsoft.SharePoint.Client.ClientContextExtensions.CreateSiteAsync(adminCtx, creationInfo);
        siteCtx.Load(siteCtx.Web, w => w.Url);
        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
        var siteUrl = siteCtx.Web.Url;

        // Owners are set during creation; members are added to the site's member group.
        foreach (var memberEmail in members)
        {
            // Cancellation is checked before each member. A cancellation raised inside the try is
            // rethrown by the first catch rather than logged, so the batch stops.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each person costs two round trips: EnsureUser must be resolved and loaded before
                // the group add can run.
                var user = siteCtx.Web.EnsureUser(memberEmail);
                siteCtx.Load(user);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
                siteCtx.Web.AssociatedMemberGroup.Users.AddUser(user);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Warning("Failed to add member {Email} to {Site}: {Error}", memberEmail, row.Name, ex.Message);
            }
        }

        return siteUrl;
    }

    private static async Task<string> CreateCommunicationSiteAsync(
        Microsoft.SharePoint.Client.ClientContext adminCtx,
        BulkSiteRow row,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Communication sites need a full URL — derive from tenant URL + alias
        var alias = !string.IsNullOrWhiteSpace(row.Alias) ? row.Alias : SanitizeAlias(row.Name);
        // Only the host of the tenant URL is kept, without any "-admin", so an admin-center context
        // still gives a tenant root URL. The scheme is always https and the path is always
        // /sites/{alias}.
        var tenantUri = new Uri(adminCtx.Url);
        var siteUrl = $"https://{tenantUri.Host.Replace("-admin.", ".", StringComparison.OrdinalIgnoreCase)}/sites/{alias}";

        var creationInfo = new CommunicationSiteCollectionCreationInformation
        {
            Title = row.Name,
            Url = siteUrl,
            Description = string.Empty
        };

        progress.Report(new OperationProgress(0, 0, $"Creating Communication site: {row.Name}...", IsIndeterminate: false));

        using var siteCtx = await Microsoft.SharePoint.Client.ClientContextExtensions.CreateSiteAsync(adminCtx, creationInfo);
        siteCtx.Load(siteCtx.Web, w => w.Url);
        await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
        // createdUrl, not the computed siteUrl, is returned, so the log shows the URL SharePoint
        // actually reports.
        var createdUrl = siteCtx.Web.Url;

        // Communication sites take no owners at creation and require none. Both lists are added
        // afterward, owners to the owner group first and then members to the member group. Empty
        // lists simply skip their loop.
        var owners = ParseEmails(row.Owners);
        var members = ParseEmails(row.Members);

        foreach (var ownerEmail in owners)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var user = siteCtx.Web.EnsureUser(ownerEmail);
                siteCtx.Load(user);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
                siteCtx.Web.AssociatedOwnerGroup.Users.AddUser(user);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Warning("Failed to add owner {Email} to {Site}: {Error}", ownerEmail, row.Name, ex.Message);
            }
        }

        foreach (var memberEmail in members)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var user = siteCtx.Web.EnsureUser(memberEmail);
                siteCtx.Load(user);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
                siteCtx.Web.AssociatedMemberGroup.Users.AddUser(user);
                await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(siteCtx, progress, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Warning("Failed to add member {Email} to {Site}: {Error}", memberEmail, row.Name, ex.Message);
            }
        }

        return createdUrl;
    }

    // ── Helpers ──

    private static List<string> ParseEmails(string commaSeparated)
    {
        // Null, empty or whitespace input yields an empty list instead of throwing.
        if (string.IsNullOrWhiteSpace(commaSeparated))
            return new List<string>();

        // Entries are split on commas and trimmed. For example, "a, ,b" gives ["a", "b"].
        return commaSeparated
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .ToList();
    }

    private static string SanitizeAlias(string name)
    {
        // Lowercase, keep letters, digits, spaces and hyphens, then turn spaces into hyphens
        var sanitized = new string(name
            .Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-')
            .ToArray());
        // For example, "Sales & Ops" first becomes "Sales  Ops" with two spaces, and then
        // "sales--ops". char.IsLetterOrDigit also keeps non-ASCII letters. A name with no kept
        // characters gives an empty alias.
        return sanitized.Replace(' ', '-').ToLowerInvariant();
    }
}
