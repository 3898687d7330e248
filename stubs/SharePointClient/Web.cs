// Stand-in for the SharePoint client library (not the real library): webs and lists over the
// in-memory tenant.
using System.Collections;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client;

/// <summary>Base of the client-side collections: the items are read when enumerated.</summary>
public abstract class ClientObjectCollection<T> : IEnumerable<T>
{
    internal ClientObjectCollection(ClientContext ctx) { Ctx = ctx; }

    internal ClientContext Ctx { get; }

    internal abstract IEnumerable<T> Items();

    /// <summary>
    /// Items are read afresh on every enumeration with no Load or ExecuteQuery needed, whereas the
    /// real client library throws when a collection that was not loaded is enumerated.
    /// </summary>
    public IEnumerator<T> GetEnumerator() => Items().ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A web, list or list item: something with role assignments.</summary>
public class SecurableObject
{
    internal SecurableObject(ClientContext ctx, SecurableData? node)
    {
        Ctx = ctx;
        Securable = node;
    }

    internal ClientContext Ctx { get; }

    internal SecurableData? Securable { get; set; }

    public bool HasUniqueRoleAssignments => Securable!.HasUniqueRoleAssignments;

    public RoleAssignmentCollection RoleAssignments => new(Ctx, Securable!, SiteOf(Securable!));

    private static SiteData SiteOf(SecurableData node) => node as SiteData ?? SiteOf(node.Parent!);
}

public class Web : SecurableObject
{
    private string? _siteLogoUrl;

    internal Web(ClientContext ctx, SiteData? node) : base(ctx, node) { Node = node; }

    internal SiteData? Node { get; }

    /// <summary>
    /// These properties read the in-memory node directly, so they never need loading, whereas the
    /// real library throws for a property that was not requested and fetched first.
    /// </summary>
    public string Title => Node!.Title;
    public string Url => Node!.Url;
    public string ServerRelativeUrl => Node!.ServerRelativeUrl;
    public string? Description => Node!.Description;
    public string WebTemplate => Node!.Template.Split('#')[0];

    public string SiteLogoUrl
    {
        get => _siteLogoUrl ?? Node!.SiteLogoUrl;
        set => _siteLogoUrl = value;
    }

    public ListCollection Lists => new(Ctx, Node!);
    public UserCollection SiteUsers => new(Ctx, Node!.Root, null);
    public GroupCollection SiteGroups => new(Ctx, Node!.Root);
    public RoleDefinitionCollection RoleDefinitions => new(Ctx, Node!.Root);
    public FolderCollection Folders => new(Ctx, null, Node!);
    public WebCollection Webs => new(Ctx, Node!);
    public RecycleBinItemCollection RecycleBin => new(Ctx, Node!.Root);

    public User CurrentUser
    {
        get
        {
            var login = Ctx.Data.CurrentUser;
            var user = Node?.Root.Users.FirstOrDefault(u => ClientContext.Same(u.LoginName, login))
                       ?? FromDirectory(Ctx.Data, login) ?? new UserData { Title = login, LoginName = login, Email = login };
            return new User(user);
        }
    }

    public Group AssociatedMemberGroup => SiteGroups.GetByName(Node!.AssociatedMemberGroup ?? $"{Title} Members");
    public Group AssociatedOwnerGroup => SiteGroups.GetByName(Node!.AssociatedOwnerGroup ?? $"{Title} Owners");

    public File GetFileByServerRelativeUrl(string serverRelativeUrl) =>
        new(Ctx, FindFolder(Node!, Parent(serverRelativeUrl))?.Files.FirstOrDefault(f => ClientContext.Same(f.Name, Leaf(serverRelativeUrl))),
            serverRelativeUrl);

    public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) =>
        new(Ctx, FindFolder(Node!, serverRelativeUrl), serverRelativeUrl);

    public File GetFileById(Guid uniqueId)
    {
        var file = Node!.Lists.SelectMany(l => l.AllFiles()).FirstOrDefault(f => f.UniqueId == uniqueId);
        return new File(Ctx, file, "");
    }

    public Folder GetFolderById(Guid uniqueId)
    {
        var folder = Node!.Lists.SelectMany(l => l.AllFolders()).FirstOrDefault(f => f.UniqueId == uniqueId);
        Ctx.Check(folder, $"Folder {uniqueId}");
        return new Folder(Ctx, folder, "");
    }

    /// <summary>Finds the person in the site users or the directory and adds them to the site users.</summary>
    public User EnsureUser(string logonName)
    {
        var user = new User(new UserData { LoginName = logonName });
        Ctx.Queue(() =>
        {
            var root = Node!.Root;
            var found = root.Users.FirstOrDefault(u => ClientContext.Same(u.LoginName, logonName) || ClientContext.Same(u.Email, logonName));
            if (found is null)
            {
                var person = FromDirectory(Ctx.Data, logonName)
                             ?? throw new ServerException($"The specified user {logonName} could not be found.");
                found = new UserData { Title = person.Title, LoginName = person.LoginName, Email = person.Email };
                root.Users.Add(found);
                Ctx.Data.Link();
            }
            user.Node = found;
        });
        return user;
    }

    public void Update()
    {
        var logo = _siteLogoUrl;
        if (logo is not null) Ctx.Queue(() => Node!.SiteLogoUrl = logo);
    }

    internal static UserData? FromDirectory(StandInTenant data, string logonName) =>
        data.Users.FirstOrDefault(u => ClientContext.Same(u.LoginName, logonName) || ClientContext.Same(u.Email, logonName));

    /// <summary>The folder (or library root) of a web at a server-relative URL, or null.</summary>
    internal static FolderData? FindFolder(SiteData web, string serverRelativeUrl)
    {
        var url = serverRelativeUrl.TrimEnd('/');
        foreach (var list in web.Lists)
        {
            if (ClientContext.Same(list.ServerRelativeUrl, url)) return list;
            var folder = list.AllFolders().FirstOrDefault(f => ClientContext.Same(f.ServerRelativeUrl, url));
            if (folder is not null) return folder;
        }
        return null;
    }

    internal static string Parent(string url) => url.TrimEnd('/')[..Math.Max(0, url.TrimEnd('/').LastIndexOf('/'))];

    internal static string Leaf(string url) => url.TrimEnd('/')[(url.TrimEnd('/').LastIndexOf('/') + 1)..];
}

public class WebCollection : ClientObjectCollection<Web>
{
    private readonly SiteData _web;

    internal WebCollection(ClientContext ctx, SiteData web) : base(ctx) { _web = web; }

    internal override IEnumerable<Web> Items() => _web.Subsites.Select(s => new Web(Ctx, s));
}

public class List : SecurableObject
{
    internal List(ClientContext ctx, ListData? node) : base(ctx, node) { Node = node; }

    internal ListData? Node { get; private set; }

    public string Title => Node!.Title;
    public Guid Id => Node!.Id;
    public int BaseTemplate => Node!.BaseTemplate;
    public BaseType BaseType => Node!.IsLibrary ? BaseType.DocumentLibrary : BaseType.GenericList;
    public int ItemCount => Node!.AllFolders().Count() + Node.AllFiles().Count();
    public bool Hidden => Node!.Hidden;
    /// <summary>
    /// This is always the library form path, whereas the real property gives the list's actual
    /// default view URL, which for a generic list is not under Forms.
    /// </summary>
    public string DefaultViewUrl => Node!.ServerRelativeUrl + "/Forms/AllItems.aspx";
    public Folder RootFolder => new(Ctx, Node, "");

    /// <summary>The items are read when the context runs (see ListItemCollection).</summary>
    public ListItemCollection GetItems(CamlQuery query)
    {
        var items = new ListItemCollection(Ctx);
        var viewXml = query.ViewXml;
        var folderUrl = query.FolderServerRelativeUrl;
        var position = query.ListItemCollectionPosition;
        Ctx.Queue(() => items.Fill(Node!, viewXml, folderUrl, position));
        return items;
    }

    internal void Attach(ListData node)
    {
        Node = node;
        Securable = node;
    }
}

public class ListCollection : ClientObjectCollection<List>
{
    private readonly SiteData _web;

    internal ListCollection(ClientContext ctx, SiteData web) : base(ctx) { _web = web; }

    internal override IEnumerable<List> Items() => _web.Lists.Select(l => new List(Ctx, l));

    public List GetByTitle(string title)
    {
        var list = _web.Lists.FirstOrDefault(l => ClientContext.Same(l.Title, title));
        Ctx.Check(list, $"List '{title}' at site with URL '{_web.Url}'");
        return new List(Ctx, list);
    }

    public List GetById(Guid id)
    {
        var list = _web.Lists.FirstOrDefault(l => l.Id == id);
        Ctx.Check(list, $"List '{id}' at site with URL '{_web.Url}'");
        return new List(Ctx, list);
    }

    public List Add(ListCreationInformation info)
    {
        var created = new List(Ctx, null);
        Ctx.Queue(() =>
        {
            if (_web.Lists.Any(l => ClientContext.Same(l.Title, info.Title)))
                throw new ServerException($"A list, survey, discussion board, or document library with the specified title '{info.Title}' already exists in this Web site.");
            var node = new ListData { Title = info.Title, BaseTemplate = info.TemplateType };
            _web.Lists.Add(node);
            Ctx.Data.Link();
            created.Attach(node);
        });
        return created;
    }
}

public class ListCreationInformation
{
    public string Title { get; set; } = "";
    public int TemplateType { get; set; }
}
