/*
 * Lists a tenant's active sites through the SharePoint admin endpoint. GetSitesAsync takes the
 * cached tenant context from the session manager and clones it to the admin URL produced by
 * DeriveAdminUrl. It then pages through tenant site properties until SharePoint returns no next
 * start index. OneDrive personal sites and sites that are not Active are dropped, and the rest are
 * sorted by URL. An access-denied error from either sign-in or enumeration becomes one
 * InvalidOperationException telling the user to connect as an administrator.
 */
using System.Linq.Expressions;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Serilog;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

public class SiteListService : ISiteListService
{
    /// <summary>
    /// ISessionManager resolves to the one SessionManager, so sign-in and the cached tenant context
    /// are shared with it.
    /// </summary>
    private readonly ISessionManager _sessionManager;

    public SiteListService(ISessionManager sessionManager)
    {
        _sessionManager = sessionManager;
    }

    public async Task<IReadOnlyList<SiteInfo>> GetSitesAsync(
        TenantProfile profile,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        // Cancellation is checked before any progress is reported or any sign-in starts.
        ct.ThrowIfCancellationRequested();
        progress.Report(OperationProgress.Indeterminate("Loading sites..."));

        ClientContext ctx;
        try
        {
            // May prompt for interactive sign-in when the tenant has no cached context.
            ctx = await _sessionManager.GetOrCreateContextAsync(profile, ct);
        }
        catch (ServerException ex) when (ex.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Site listing requires SharePoint administrator permissions. Connect with an admin account.", ex);
        }

        // Admin endpoint: https://{tenant}-admin.sharepoint.com
        var adminUrl = DeriveAdminUrl(profile.TenantUrl);
        // Clone reuses the session context's sign-in for the admin site; only this clone is
        // disposed below, so the cached tenant context stays usable for other callers.
        var adminCtx = ctx.Clone(adminUrl);

        try
        {
            // Tenant-level enumeration: GetSitePropertiesFromSharePointByFilters
            var results = new List<SiteInfo>();
            var tenant = new Tenant(adminCtx);
            // Null on the first pass, so the first filter has no start index and requests the
            // first page.
            SPOSitePropertiesEnumerable? batch = null;

            do
            {
                ct.ThrowIfCancellationRequested();

                var filter = new SPOSitePropertiesEnumerableFilter
                {
                    IncludePersonalSite = PersonalSiteFilter.UseServerDefault,
                    StartIndex = batch?.NextStartIndexFromSharePoint,
                    IncludeDetail = true
                };

                batch = tenant.GetSitePropertiesFromSharePointByFilters(filter);
                adminCtx.Load(batch);
                // Load and ExecuteQueryAsync must both run before the batch or its next start
                // index can be read.
                await adminCtx.ExecuteQueryAsync();

                foreach (SiteProperties props in batch)
                {
                    // Keep active sites only — exclude OneDrive personal sites
                    if (props.Status == "Active" && !props.Url.Contains("-my.sharepoint.com", StringComparison.OrdinalIgnoreCase))
                    {
                        results.Add(new SiteInfo(props.Url, props.Title)
                        {
                            StorageUsedMb = props.StorageUsage,
                            StorageQuotaMb = props.StorageMaximumLevel,
                            Template = props.Template ?? string.Empty
                        });
                    }
                }
            }
            while (batch.NextStartIndexFromSharePoint != null);

            // Sorted once, after all pages have been collected.
            return results.OrderBy(s => s.Url).ToList();
        }
        catch (ServerException ex) when (ex.Message.Contains("Access denied", StringComparison.OrdinalIgnoreCase))
        {
            // The admin site refuses a user who is not a SharePoint administrator.
            throw new InvalidOperationException(
                "Site listing requires SharePoint administrator permissions. Connect with an admin account.", ex);
        }
        finally
        {
            // Runs on success, on cancellation and on any exception.
            adminCtx?.Dispose();
        }
    }

    /// <summary>
    /// Derives the tenant admin URL from a tenant URL.
    /// Example: https://contoso.sharepoint.com -> https://contoso-admin.sharepoint.com
    /// </summary>
    internal static string DeriveAdminUrl(string tenantUrl)
    {
        return System.Text.RegularExpressions.Regex.Replace(
            tenantUrl.TrimEnd('/'),
            @"(https://[^.]+)(\.sharepoint\.com)",
            "$1-admin$2",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
