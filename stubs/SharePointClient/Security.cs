// Stand-in for the SharePoint client library (not the real library): users, groups, role
// assignments and role definitions over the in-memory tenant.
using SharePointStandIn;

namespace Microsoft.SharePoint.Client;

/// <summary>A user or a SharePoint group, as the member of a role assignment.</summary>
public class Principal
{
    internal Principal() { }

    public virtual string Title => "";
    public virtual string LoginName => "";
    public virtual int Id => 0;
    public virtual PrincipalType PrincipalType => PrincipalType.User;
}

public class User : Principal
{
    internal User(UserData node) { Node = node; }

    internal UserData Node { get; set; }

    public override string Title => Node.Title;
    public override string LoginName => Node.LoginName;
    public override int Id => Node.Id;
    public string? Email => Node.Email;
    public bool IsSiteAdmin => Node.IsSiteAdmin;
    public bool IsShareByEmailGuestUser => Node.IsShareByEmailGuestUser;
}

public class UserCollection : ClientObjectCollection<User>
{
    private readonly SiteData _site;
    private readonly GroupData? _group;

    internal UserCollection(ClientContext ctx, SiteData site, GroupData? group) : base(ctx)
    {
        _site = site;
        _group = group;
    }

    public int Count => Items().Count();

    internal override IEnumerable<User> Items() => _group is null
        ? _site.Users.Select(u => new User(u))
        : _group.Users.Select(login => new User(_site.Users.FirstOrDefault(u => ClientContext.Same(u.LoginName, login))
                                                ?? Web.FromDirectory(Ctx.Data, login)
                                                ?? new UserData { Title = login, LoginName = login }));

    public void AddUser(User user) =>
        Ctx.Queue(() =>
        {
            if (!_group!.Users.Any(login => ClientContext.Same(login, user.LoginName)))
                _group.Users.Add(user.LoginName);
        });
}

public class Group : Principal
{
    internal Group(ClientContext ctx, SiteData site, GroupData? node)
    {
        Ctx = ctx;
        Site = site;
        Node = node;
    }

    internal ClientContext Ctx { get; }
    internal SiteData Site { get; }
    internal GroupData? Node { get; set; }

    public override string Title => Node!.Title;
    public override string LoginName => Node!.Title;
    public override int Id => Node!.Id;
    public override PrincipalType PrincipalType => PrincipalType.SharePointGroup;
    public string? Description => Node!.Description;
    public UserCollection Users => new(Ctx, Site, Node);
}

public class GroupCollection : ClientObjectCollection<Group>
{
    private readonly SiteData _site;

    internal GroupCollection(ClientContext ctx, SiteData site) : base(ctx) { _site = site; }

    internal override IEnumerable<Group> Items() => _site.Groups.Select(g => new Group(Ctx, _site, g));

    public Group GetByName(string name)
    {
        var group = _site.Groups.FirstOrDefault(g => ClientContext.Same(g.Title, name));
        Ctx.Check(group, $"Group '{name}'");
        return new Group(Ctx, _site, group);
    }

    public Group Add(GroupCreationInformation info)
    {
        var created = new Group(Ctx, _site, null);
        Ctx.Queue(() =>
        {
            if (_site.Groups.Any(g => ClientContext.Same(g.Title, info.Title)))
                throw new ServerException($"The specified name is already in use: {info.Title}.");
            var node = new GroupData { Title = info.Title, Description = info.Description };
            _site.Groups.Add(node);
            Ctx.Data.Link();
            created.Node = node;
        });
        return created;
    }
}

public class GroupCreationInformation
{
    public string Title { get; set; } = "";
    public string? Description { get; set; }
}

public class RoleDefinition
{
    internal RoleDefinition(string name) { Name = name; }

    public string Name { get; }
}

public class RoleDefinitionCollection
{
    private readonly ClientContext _ctx;
    private readonly SiteData _site;

    internal RoleDefinitionCollection(ClientContext ctx, SiteData site)
    {
        _ctx = ctx;
        _site = site;
    }

    public RoleDefinition GetByName(string name)
    {
        var found = _site.RoleDefinitions.FirstOrDefault(r => ClientContext.Same(r, name));
        _ctx.Check(found, $"Role definition '{name}'");
        return new RoleDefinition(found ?? name);
    }
}

public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
{
    private readonly List<RoleDefinition> _items = new();

    public RoleDefinitionBindingCollection(ClientContext ctx) : base(ctx) { }

    internal override IEnumerable<RoleDefinition> Items() => _items;

    public void Add(RoleDefinition roleDefinition) => _items.Add(roleDefinition);
}

public class RoleAssignment
{
    internal RoleAssignment(Principal member, RoleDefinitionBindingCollection bindings)
    {
        Member = member;
        RoleDefinitionBindings = bindings;
    }

    public Principal Member { get; }
    public RoleDefinitionBindingCollection RoleDefinitionBindings { get; }
}

/// <summary>The role assignments that apply to an object: its own, or those it inherits.</summary>
public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
{
    private readonly SecurableData _node;
    private readonly SiteData _web;

    internal RoleAssignmentCollection(ClientContext ctx, SecurableData node, SiteData web) : base(ctx)
    {
        _node = node;
        _web = web;
    }

    internal override IEnumerable<RoleAssignment> Items() =>
        _node.Effective.RoleAssignments.Select(ra =>
        {
            var bindings = new RoleDefinitionBindingCollection(Ctx);
            foreach (var role in ra.Roles) bindings.Add(new RoleDefinition(role));
            return new RoleAssignment(Member(ra.Principal), bindings);
        });

    /// <summary>
    /// The assignment is written to the effective object's list, so on an object that inherits
    /// permissions it lands on the ancestor it inherits from. The library refuses that case with an
    /// error about inherited permissions. This Add also returns nothing, where the library's
    /// returns the new RoleAssignment.
    /// </summary>
    public void Add(Principal principal, RoleDefinitionBindingCollection roleBindings) =>
        Ctx.Queue(() => _node.Effective.RoleAssignments.Add(new RoleAssignmentData
        {
            Principal = principal.LoginName,
            Roles = roleBindings.Select(r => r.Name).ToList(),
        }));

    private Principal Member(string principal)
    {
        var root = _web.Root;
        var group = root.Groups.FirstOrDefault(g => ClientContext.Same(g.Title, principal));
        if (group is not null) return new Group(Ctx, root, group);
        return new User(root.Users.FirstOrDefault(u => ClientContext.Same(u.LoginName, principal))
                        ?? Web.FromDirectory(Ctx.Data, principal)
                        ?? new UserData { Title = principal, LoginName = principal });
    }
}
