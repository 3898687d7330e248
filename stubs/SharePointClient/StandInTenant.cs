// Stand-in for SharePoint Online (not the real service): the in-memory tenant that the stand-in
// client library reads and changes. It is read once from the JSON file named by the environment
// variable SHAREPOINT_STANDIN_TENANT (empty when unset); a test sets Current to its own tenant.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SharePointStandIn;

public class StandInTenant
{
    private static StandInTenant? _current;

    public static StandInTenant Current
    {
        get => _current ??= Read(Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_TENANT"));
        set => _current = value;
    }

    /// <summary>Login name of the account every context acts as.</summary>
    public string CurrentUser { get; set; } = "admin@contoso.onmicrosoft.com";
    /// <summary>Whether that account holds the SharePoint administrator role; the admin site refuses it otherwise.</summary>
    public bool CurrentUserIsTenantAdmin { get; set; } = true;
    /// <summary>The tenant's directory: people EnsureUser and SetSiteAdmin can find.</summary>
    public List<UserData> Users { get; set; } = new();
    /// <summary>Site collections (each may hold subsites).</summary>
    public List<SiteData> Sites { get; set; } = new();

    internal readonly object Sync = new();
    private int _nextId;

    private static StandInTenant Read(string? path) =>
        string.IsNullOrEmpty(path)
            ? new StandInTenant()
            : JsonSerializer.Deserialize<StandInTenant>(File.ReadAllText(path)) ?? new StandInTenant();

    /// <summary>Sets parents and fills missing ids; run before each context uses the tenant.</summary>
    internal void Link()
    {
        lock (Sync)
        {
            foreach (var site in Sites) LinkSite(site, null);
            foreach (var u in Users) if (u.Id == 0) u.Id = ++_nextId;
        }
    }

    internal void LinkSite(SiteData site, SiteData? parent)
    {
        site.Parent = parent;
        if (site.Id == Guid.Empty) site.Id = Guid.NewGuid();
        foreach (var u in site.Users) if (u.Id == 0) u.Id = ++_nextId;
        foreach (var g in site.Groups) if (g.Id == 0) g.Id = ++_nextId;
        foreach (var list in site.Lists)
        {
            list.Parent = site;
            if (list.Id == Guid.Empty) list.Id = Guid.NewGuid();
            if (string.IsNullOrEmpty(list.Name)) list.Name = list.Title;
            LinkFolder(list);
        }
        foreach (var sub in site.Subsites) LinkSite(sub, site);
    }

    internal void LinkFolder(FolderData folder)
    {
        if (folder.UniqueId == Guid.Empty) folder.UniqueId = Guid.NewGuid();
        foreach (var f in folder.Files)
        {
            f.Parent = folder;
            if (f.UniqueId == Guid.Empty) f.UniqueId = Guid.NewGuid();
            if (f.ItemId == 0) f.ItemId = ++_nextId;
        }
        foreach (var sub in folder.Folders)
        {
            sub.Parent = folder;
            if (sub.ItemId == 0) sub.ItemId = ++_nextId;
            LinkFolder(sub);
        }
    }

    internal IEnumerable<SiteData> AllWebs() => Sites.SelectMany(Webs);

    internal static IEnumerable<SiteData> Webs(SiteData site) => site.Subsites.SelectMany(Webs).Prepend(site);

    /// <summary>The web whose URL is the given one (trailing slash and case ignored).</summary>
    internal SiteData? FindWeb(string url) =>
        AllWebs().FirstOrDefault(w => string.Equals(w.Url.TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

    /// <summary>The web holding an absolute URL: the one with the longest matching URL prefix.</summary>
    internal SiteData? WebOf(string absoluteUrl) =>
        AllWebs().Where(w => absoluteUrl.StartsWith(w.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(absoluteUrl.TrimEnd('/'), w.Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                 .OrderByDescending(w => w.Url.Length).FirstOrDefault();
}

public abstract class SecurableData
{
    public bool HasUniqueRoleAssignments { get; set; }
    public List<RoleAssignmentData> RoleAssignments { get; set; } = new();

    [JsonIgnore] internal SecurableData? Parent { get; set; }

    /// <summary>The object whose role assignments apply: this one, or the nearest parent with its own.</summary>
    internal SecurableData Effective => HasUniqueRoleAssignments || Parent is null ? this : Parent.Effective;
}

/// <summary>A site collection or a subsite.</summary>
public class SiteData : SecurableData
{
    public SiteData() { HasUniqueRoleAssignments = true; }

    public Guid Id { get; set; }
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string Template { get; set; } = "STS#3";
    public string Status { get; set; } = "Active";
    public long StorageMaximumLevel { get; set; } = 1048576;
    public string SiteLogoUrl { get; set; } = "";
    /// <summary>Every query on this site collection is refused unless the current user is its admin.</summary>
    public bool AccessDenied { get; set; }
    public List<ListData> Lists { get; set; } = new();
    public List<SiteData> Subsites { get; set; } = new();
    /// <summary>Site users, groups and recycle bin belong to the site collection (the top web).</summary>
    public List<UserData> Users { get; set; } = new();
    public List<GroupData> Groups { get; set; } = new();
    public string? AssociatedOwnerGroup { get; set; }
    public string? AssociatedMemberGroup { get; set; }
    public List<string> RoleDefinitions { get; set; } = ["Full Control", "Design", "Edit", "Contribute", "Read", "Limited Access"];
    public List<RecycleBinItemData> RecycleBin { get; set; } = new();

    internal SiteData Root => Parent is SiteData p ? p.Root : this;

    internal string ServerRelativeUrl
    {
        get
        {
            var path = Uri.UnescapeDataString(new Uri(Url).AbsolutePath).TrimEnd('/');
            return path.Length == 0 ? "/" : path;
        }
    }

    internal string Host => new Uri(Url).GetLeftPart(UriPartial.Authority);
}

public class FolderData : SecurableData
{
    public string Name { get; set; } = "";
    public Guid UniqueId { get; set; }
    public DateTime TimeLastModified { get; set; }
    public List<FolderData> Folders { get; set; } = new();
    public List<FileData> Files { get; set; } = new();

    [JsonIgnore] internal int ItemId { get; set; }

    internal virtual string ServerRelativeUrl => ((FolderData)Parent!).ServerRelativeUrl + "/" + Name;

    internal IEnumerable<FolderData> AllFolders() => Folders.SelectMany(f => f.AllFolders().Prepend(f));

    internal IEnumerable<FileData> AllFiles() => Folders.SelectMany(f => f.AllFiles()).Concat(Files);

    internal ListData List => this as ListData ?? ((FolderData)Parent!).List;
}

/// <summary>A list or library; it is also its own root folder (Name is the URL segment).</summary>
public class ListData : FolderData
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "";
    public int BaseTemplate { get; set; } = 101;
    public bool Hidden { get; set; }

    internal SiteData Site => (SiteData)Parent!;

    internal override string ServerRelativeUrl => Site.ServerRelativeUrl.TrimEnd('/') + "/" + Name;

    internal bool IsLibrary => BaseTemplate is 101 or 109 or 119 or 851;
}

public class FileData : SecurableData
{
    public string Name { get; set; } = "";
    public Guid UniqueId { get; set; }
    /// <summary>Text content; Length follows it when Length is not given.</summary>
    public string? Content { get; set; }
    public long Length { get; set; }
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }
    public string Author { get; set; } = "";
    public string ModifiedBy { get; set; } = "";
    public List<VersionData> Versions { get; set; } = new();

    [JsonIgnore] internal int ItemId { get; set; }
    [JsonIgnore] internal byte[]? Bytes { get; set; }

    internal FolderData Folder => (FolderData)Parent!;
    internal string ServerRelativeUrl => Folder.ServerRelativeUrl + "/" + Name;
    internal long Size => Bytes?.LongLength ?? (Length > 0 || Content is null ? Length : System.Text.Encoding.UTF8.GetByteCount(Content));
    internal byte[] Read() => Bytes ?? (Content is null ? new byte[Length] : System.Text.Encoding.UTF8.GetBytes(Content));
}

public class VersionData
{
    public int ID { get; set; }
    public string VersionLabel { get; set; } = "";
    public DateTime Created { get; set; }
    public long Size { get; set; }
}

public class UserData
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string LoginName { get; set; } = "";
    public string? Email { get; set; }
    public bool IsSiteAdmin { get; set; }
    public bool IsShareByEmailGuestUser { get; set; }
}

public class GroupData
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>Login names of the members.</summary>
    public List<string> Users { get; set; } = new();
}

public class RoleAssignmentData
{
    /// <summary>A group title or a user login name.</summary>
    public string Principal { get; set; } = "";
    public List<string> Roles { get; set; } = new();
}

public class RecycleBinItemData
{
    public string Title { get; set; } = "";
    public long Size { get; set; }
    public string? DirName { get; set; }
    public string? LeafName { get; set; }
    public DateTime DeletedDate { get; set; }
}
