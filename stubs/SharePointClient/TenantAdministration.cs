// Stand-in for the SharePoint tenant administration client library (not the real library): site
// listing and site admins over the in-memory tenant.
using System.Collections;
using Microsoft.SharePoint.Client;
using SharePointStandIn;

namespace Microsoft.Online.SharePoint.TenantAdministration;

public class Tenant
{
    private const int PageSize = 100;
    private readonly ClientContext _ctx;

    public Tenant(ClientContext context) { _ctx = context; }

    /// <summary>Makes the login a site collection admin (adding the person to the site users).</summary>
    public void SetSiteAdmin(string siteUrl, string loginName, bool isSiteAdmin) =>
        _ctx.Queue(() =>
        {
            var site = _ctx.Data.Sites.FirstOrDefault(s => ClientContext.Same(s.Url.TrimEnd('/'), siteUrl.TrimEnd('/')))
                       ?? throw new ServerException($"Cannot get site {siteUrl}.");
            var user = site.Users.FirstOrDefault(u => ClientContext.Same(u.LoginName, loginName));
            if (user is null)
            {
                var person = Web.FromDirectory(_ctx.Data, loginName);
                user = new UserData { Title = person?.Title ?? loginName, LoginName = person?.LoginName ?? loginName, Email = person?.Email };
                site.Users.Add(user);
                _ctx.Data.Link();
            }
            user.IsSiteAdmin = isSiteAdmin;
        });

    /// <summary>The site collections, a page at a time from StartIndex.</summary>
    public SPOSitePropertiesEnumerable GetSitePropertiesFromSharePointByFilters(SPOSitePropertiesEnumerableFilter filter)
    {
        var page = new SPOSitePropertiesEnumerable();
        _ctx.Queue(() =>
        {
            // The stub ignores IncludePersonalSite and IncludeDetail and pages over every site,
            // whereas the real tenant API uses them to decide whether personal sites are listed
            // and whether detailed properties are filled.
            var start = int.Parse(filter.StartIndex ?? "0");
            page.Items = _ctx.Data.Sites.Skip(start).Take(PageSize).Select(s => new SiteProperties(s)).ToList();
            page.NextStartIndexFromSharePoint = start + PageSize < _ctx.Data.Sites.Count ? (start + PageSize).ToString() : null;
        });
        return page;
    }
}

public class SPOSitePropertiesEnumerable : IEnumerable<SiteProperties>
{
    internal List<SiteProperties> Items { get; set; } = new();

    public string? NextStartIndexFromSharePoint { get; internal set; }

    public IEnumerator<SiteProperties> GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class SPOSitePropertiesEnumerableFilter
{
    public PersonalSiteFilter IncludePersonalSite { get; set; }
    public string? StartIndex { get; set; }
    public bool IncludeDetail { get; set; }
}

/// <summary>
/// Only UseServerDefault exists here, while the real enum also offers Include and Exclude.
/// </summary>
public enum PersonalSiteFilter { UseServerDefault }

public class SiteProperties
{
    internal SiteProperties(SiteData site)
    {
        Status = site.Status;
        Url = site.Url;
        Title = site.Title;
        Template = site.Template;
        StorageMaximumLevel = site.StorageMaximumLevel;
        StorageUsage = StandInTenant.Webs(site).SelectMany(w => w.Lists).Sum(l => new StorageMetrics(l).TotalSize) / (1024 * 1024);
    }

    public string Status { get; }
    public string Url { get; }
    public string Title { get; }
    /// <summary>Megabytes.</summary>
    public long StorageUsage { get; }
    public long StorageMaximumLevel { get; }
    public string? Template { get; }
}
