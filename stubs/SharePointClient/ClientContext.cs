// Stand-in for the SharePoint client library (not the real library): the client context over the
// in-memory tenant, with the extension methods, exceptions and small types the program uses.
using System.Linq.Expressions;
using PnP.Framework.Sites;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client;

public class ClientContext : IDisposable
{
    private readonly List<Action> _pending = new();
    private Web? _web;

    public ClientContext(string url)
    {
        Url = url;
        Data = StandInTenant.Current;
        Data.Link();
    }

    public string Url { get; }

    public object? Credentials { get; set; }

    public Web Web => _web ??= new Web(this, Data.FindWeb(Url));

    public Site Site => new(this);

    internal StandInTenant Data { get; }

    /// <summary>Objects hold their data, so there is nothing to load.</summary>
    public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) { }

    /// <summary>
    /// Returns the objects at once, unlike CSOM, whose LoadQuery result is filled only by the next
    /// ExecuteQuery.
    /// </summary>
    public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) => clientObjects;

    /// <summary>Runs the queued reads and writes in order; the first failure drops the rest.</summary>
    public Task ExecuteQueryAsync()
    {
        var pending = _pending.ToList();
        _pending.Clear();
        lock (Data.Sync)
        {
            var web = Data.FindWeb(Url);
            if (web is null && !Url.Contains("-admin.", StringComparison.OrdinalIgnoreCase))
                throw new ServerException($"File Not Found. No site at {Url}.");
            // Past the check above, only the tenant admin site has no web.
            if (web is null && !Data.CurrentUserIsTenantAdmin)
                throw new ServerUnauthorizedAccessException(
                    "Access denied. You do not have permission to perform this action or access this resource.");
            if (web is not null && web.Root.AccessDenied
                && !web.Root.Users.Any(u => u.IsSiteAdmin && Same(u.LoginName, Data.CurrentUser)))
                throw new ServerUnauthorizedAccessException(
                    "Access denied. You do not have permission to perform this action or access this resource.");
            foreach (var action in pending) action();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Releases nothing, while the real ClientContext disposes its request resources.
    /// </summary>
    public void Dispose() { }

    internal void Queue(Action action) => _pending.Add(action);

    /// <summary>Queues a not-found error for an object a lookup did not find.</summary>
    internal void Check(object? node, string what)
    {
        if (node is null) Queue(() => throw new ServerException($"{what} does not exist."));
    }

    internal static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public class ClientResult<T>
{
    public T Value { get; internal set; } = default!;
}

public class Site
{
    private readonly ClientContext _ctx;

    internal Site(ClientContext ctx) { _ctx = ctx; }

    public UsageInfo Usage
    {
        get
        {
            var root = _ctx.Data.FindWeb(_ctx.Url)!.Root;
            return new UsageInfo
            {
                Storage = StandInTenant.Webs(root).SelectMany(w => w.Lists).Sum(l => new StorageMetrics(l).TotalSize)
            };
        }
    }

    public Web OpenWebById(Guid id)
    {
        var web = StandInTenant.Webs(_ctx.Data.FindWeb(_ctx.Url)!.Root).FirstOrDefault(w => w.Id == id);
        _ctx.Check(web, $"Web {id}");
        return new Web(_ctx, web);
    }
}

public class UsageInfo
{
    public long Storage { get; internal set; }
}

public class ServerException : Exception
{
    public ServerException(string message) : base(message) { }
}

public class ServerUnauthorizedAccessException : ServerException
{
    public ServerUnauthorizedAccessException(string message) : base(message) { }
}

public enum BaseType { GenericList, DocumentLibrary }

public enum ListTemplateType { DocumentLibrary = 101 }

public enum FileSystemObjectType { File, Folder }

public enum PrincipalType { User, SharePointGroup }

public enum RecycleBinItemType { File }

public static class ClientContextExtensions
{
    public static ClientContext Clone(this ClientContext ctx, string url) => new(url) { Credentials = ctx.Credentials };

    /// <summary>
    /// Ignores the retrievals and just wraps the objects; in CSOM, Include only names properties to
    /// fetch inside a Load or LoadQuery expression.
    /// </summary>
    public static IQueryable<T> Include<T>(this IEnumerable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) =>
        clientObjects.AsQueryable();

    /// <summary>
    /// Does nothing, whereas PnP Framework's EnsureProperties loads any missing properties with a
    /// query of its own.
    /// </summary>
    public static void EnsureProperties(this File file, params Expression<Func<File, object>>[] retrievals) { }

    public static Task<ClientContext> CreateSiteAsync(this ClientContext ctx, TeamSiteCollectionCreationInformation info) =>
        CreateSite(ctx, "/sites/" + info.Alias, info.DisplayName, info.Description, "GROUP#0", info.Owners ?? []);

    public static Task<ClientContext> CreateSiteAsync(this ClientContext ctx, CommunicationSiteCollectionCreationInformation info) =>
        CreateSite(ctx, info.Url, info.Title, info.Description, "SITEPAGEPUBLISHING#0", [ctx.Data.CurrentUser]);

    /// <summary>
    /// Creates a site collection with a Documents library and Owners/Members/Visitors groups, at a
    /// full URL as given (communication sites) or at a path under the tenant root (team sites).
    /// </summary>
    private static Task<ClientContext> CreateSite(ClientContext ctx, string path, string title, string? description,
        string template, string[] owners)
    {
        var host = new Uri(ctx.Url).Host.Replace("-admin.", ".", StringComparison.OrdinalIgnoreCase);
        var url = path.StartsWith("https://") ? path.TrimEnd('/') : $"https://{host}{path.TrimEnd('/')}";
        lock (ctx.Data.Sync)
        {
            if (ctx.Data.FindWeb(url) is not null)
                throw new ServerException($"A site already exists at url {url}.");
            var site = new SiteData
            {
                Url = url, Title = title, Description = description, Template = template,
                AssociatedOwnerGroup = $"{title} Owners", AssociatedMemberGroup = $"{title} Members",
                Groups =
                {
                    new GroupData { Title = $"{title} Owners", Users = owners.ToList() },
                    new GroupData { Title = $"{title} Members" },
                    new GroupData { Title = $"{title} Visitors" },
                },
                RoleAssignments =
                {
                    new RoleAssignmentData { Principal = $"{title} Owners", Roles = ["Full Control"] },
                    new RoleAssignmentData { Principal = $"{title} Members", Roles = ["Edit"] },
                    new RoleAssignmentData { Principal = $"{title} Visitors", Roles = ["Read"] },
                },
                Lists = { new ListData { Title = "Documents", Name = "Shared Documents" } },
            };
            foreach (var owner in owners)
                site.Users.Add(Web.FromDirectory(ctx.Data, owner) is { } u
                    ? new UserData { Title = u.Title, LoginName = u.LoginName, Email = u.Email, IsSiteAdmin = true }
                    : new UserData { Title = owner, LoginName = owner, Email = owner, IsSiteAdmin = true });
            ctx.Data.Sites.Add(site);
        }
        return Task.FromResult(new ClientContext(url) { Credentials = ctx.Credentials });
    }
}
