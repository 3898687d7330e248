// Stand-in for the SharePoint client library (not the real library): folders, files, versions,
// list items with CAML paging, server-side move/copy and the recycle bin over the in-memory tenant.
using System.Text.RegularExpressions;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client;

public class Folder
{
    private readonly ClientContext _ctx;
    private readonly string _url;

    internal Folder(ClientContext ctx, FolderData? node, string url)
    {
        _ctx = ctx;
        Node = node;
        _url = url;
    }

    internal FolderData? Node { get; set; }

    public bool Exists => Node is not null;
    public string ServerRelativeUrl => Node?.ServerRelativeUrl ?? _url;
    public string Name => Node?.Name ?? Web.Leaf(_url);
    public DateTime TimeLastModified => Node!.TimeLastModified;
    public StorageMetrics StorageMetrics => new(Node!);
    public FileCollection Files => new(_ctx, Node);
    public FolderCollection Folders => new(_ctx, Node, null);
}

public class FolderCollection
{
    private readonly ClientContext _ctx;
    private readonly FolderData? _parent;
    private readonly SiteData? _web;

    internal FolderCollection(ClientContext ctx, FolderData? parent, SiteData? web)
    {
        _ctx = ctx;
        _parent = parent;
        _web = web;
    }

    /// <summary>Creates a folder (a name under this folder, or a server-relative URL on the web); an existing one is kept.</summary>
    public Folder Add(string url)
    {
        var created = new Folder(_ctx, null, url);
        _ctx.Queue(() =>
        {
            var parent = _web is null ? _parent : Web.FindFolder(_web, Web.Parent(url));
            if (parent is null) throw new ServerException($"File Not Found. The parent folder of '{url}' does not exist.");
            var name = Web.Leaf(url);
            var folder = parent.Folders.FirstOrDefault(f => ClientContext.Same(f.Name, name));
            if (folder is null)
            {
                folder = new FolderData { Name = name, TimeLastModified = DateTime.UtcNow };
                parent.Folders.Add(folder);
                _ctx.Data.LinkFolder(parent);
            }
            created.Node = folder;
        });
        return created;
    }
}

public class StorageMetrics
{
    internal StorageMetrics(FolderData folder)
    {
        var files = folder.AllFiles().ToList();
        TotalFileStreamSize = files.Sum(f => f.Size);
        TotalSize = TotalFileStreamSize + files.Sum(f => f.Versions.Sum(v => v.Size));
        TotalFileCount = files.Count;
        LastModified = files.Select(f => f.Modified).Append(folder.TimeLastModified)
            .Concat(folder.AllFolders().Select(f => f.TimeLastModified)).Max();
    }

    public long TotalSize { get; }
    public long TotalFileStreamSize { get; }
    public long TotalFileCount { get; }
    public DateTime LastModified { get; }
}

public class File
{
    private readonly ClientContext _ctx;
    private readonly string _url;

    internal File(ClientContext ctx, FileData? node, string url)
    {
        _ctx = ctx;
        Node = node;
        _url = url;
    }

    internal FileData? Node { get; }

    public bool Exists => Node is not null;
    public string Name => Node?.Name ?? Web.Leaf(_url);
    public string ServerRelativeUrl => Node?.ServerRelativeUrl ?? _url;
    public long Length => Node!.Size;
    public int MajorVersion => Node!.Versions.Count + 1;
    public FileVersionCollection Versions => new(_ctx, Node!);

    public ClientResult<Stream> OpenBinaryStream()
    {
        var result = new ClientResult<Stream>();
        _ctx.Check(Node, $"File '{_url}'");
        _ctx.Queue(() => result.Value = new MemoryStream(Node!.Read()));
        return result;
    }

    /// <summary>Deletes the file into the site collection's recycle bin.</summary>
    public void DeleteObject()
    {
        // Here the file goes into the site collection's recycle bin. In the client library,
        // File.DeleteObject deletes a file permanently, and File.Recycle is the call that moves it
        // to the recycle bin.
        _ctx.Check(Node, $"File '{_url}'");
        _ctx.Queue(() => Remove(Node!));
    }

    internal static void Remove(FileData file)
    {
        var web = file.Folder.List.Site;
        file.Folder.Files.Remove(file);
        web.Root.RecycleBin.Add(new RecycleBinItemData
        {
            Title = file.Name,
            LeafName = file.Name,
            DirName = file.Folder.ServerRelativeUrl.TrimStart('/'),
            Size = file.Size,
            DeletedDate = DateTime.UtcNow,
        });
    }
}

public class FileCollection : ClientObjectCollection<File>
{
    private readonly FolderData? _folder;

    internal FileCollection(ClientContext ctx, FolderData? folder) : base(ctx) { _folder = folder; }

    internal override IEnumerable<File> Items() => _folder!.Files.Select(f => new File(Ctx, f, ""));

    /// <summary>
    /// This stub's Add returns nothing, while the library's FileCollection.Add returns the File it
    /// creates. Content is taken only from ContentStream, whereas the library's
    /// FileCreationInformation can also supply it as a Content byte array.
    /// </summary>
    public void Add(FileCreationInformation info)
    {
        var bytes = info.ContentStream!.ToArray();
        Ctx.Queue(() =>
        {
            if (_folder is null) throw new ServerException("File Not Found. The folder does not exist.");
            var existing = _folder.Files.FirstOrDefault(f => ClientContext.Same(f.Name, info.Url));
            if (existing is not null && !info.Overwrite)
                throw new ServerException($"A file with the name {existing.ServerRelativeUrl} already exists.");
            if (existing is not null) _folder.Files.Remove(existing);
            _folder.Files.Add(new FileData
            {
                Name = info.Url, Bytes = bytes, Length = bytes.Length, Created = DateTime.UtcNow, Modified = DateTime.UtcNow,
                Author = Ctx.Data.CurrentUser, ModifiedBy = Ctx.Data.CurrentUser,
            });
            Ctx.Data.LinkFolder(_folder);
        });
    }
}

public class FileCreationInformation
{
    public string Url { get; set; } = "";
    public bool Overwrite { get; set; }
    public MemoryStream? ContentStream { get; set; }
}

public class FileVersion
{
    internal FileVersion(VersionData node) { Node = node; }

    internal VersionData Node { get; }

    public int ID => Node.ID;
    public string VersionLabel => Node.VersionLabel;
    public DateTime Created => Node.Created;
    public long Size => Node.Size;
}

public class FileVersionCollection : ClientObjectCollection<FileVersion>
{
    private readonly FileData _file;

    internal FileVersionCollection(ClientContext ctx, FileData file) : base(ctx) { _file = file; }

    internal override IEnumerable<FileVersion> Items() => _file.Versions.Select(v => new FileVersion(v));

    public void DeleteByID(int id) =>
        Ctx.Queue(() =>
        {
            if (_file.Versions.RemoveAll(v => v.ID == id) == 0)
                throw new ServerException($"Version {id} of {_file.Name} does not exist.");
        });
}

public class ListItem : SecurableObject
{
    internal ListItem(ClientContext ctx, SecurableData node) : base(ctx, node) { }

    public FileSystemObjectType FileSystemObjectType =>
        Securable is FolderData ? FileSystemObjectType.Folder : FileSystemObjectType.File;

    public Folder Folder => new(Ctx, Securable as FolderData, "");

    public File File => new(Ctx, Securable as FileData, "");

    public object? this[string fieldName] => Securable switch
    {
        FileData f => fieldName switch
        {
            "ID" => f.ItemId,
            "FSObjType" => 0,
            "FileRef" => f.ServerRelativeUrl,
            "FileDirRef" => f.Folder.ServerRelativeUrl,
            "FileLeafRef" => f.Name,
            "File_x0020_Size" => f.Size,
            _ => null,
        },
        FolderData d => fieldName switch
        {
            "ID" => d.ItemId,
            "FSObjType" => 1,
            "FileRef" => d.ServerRelativeUrl,
            "FileDirRef" => ((FolderData)d.Parent!).ServerRelativeUrl,
            "FileLeafRef" => d.Name,
            "FolderChildCount" => d.Folders.Count,
            "ItemChildCount" => d.Files.Count,
            _ => null,
        },
        _ => null,
    };
}

public class ListItemCollection : ClientObjectCollection<ListItem>
{
    private List<ListItem> _items = new();

    internal ListItemCollection(ClientContext ctx) : base(ctx) { }

    public ListItemCollectionPosition? ListItemCollectionPosition { get; private set; }

    public int Count => _items.Count;

    internal override IEnumerable<ListItem> Items() => _items;

    /// <summary>
    /// Evaluates the CAML the program writes: Scope='RecursiveAll' (else the folder's direct
    /// children), Eq conditions in Where, RowLimit pages in ID order continued by the position.
    /// </summary>
    internal void Fill(ListData list, string? viewXml, string? folderUrl, ListItemCollectionPosition? position)
    {
        viewXml ??= "";
        var folder = string.IsNullOrEmpty(folderUrl) ? list : Web.FindFolder(list.Site, folderUrl)
            ?? throw new ServerException($"File Not Found. Folder '{folderUrl}' does not exist.");
        IEnumerable<SecurableData> nodes = Regex.IsMatch(viewXml, "Scope=['\"]RecursiveAll['\"]")
            ? folder.AllFolders().Cast<SecurableData>().Concat(folder.AllFiles())
            : folder.Folders.Cast<SecurableData>().Concat(folder.Files);
        var items = nodes.Select(n => new ListItem(Ctx, n));
        // Each Eq becomes one more AND filter wherever it sits in the XML, even under Or, and
        // comparison elements other than Eq are ignored. The library's server evaluates the full
        // CAML.
        foreach (Match eq in Regex.Matches(viewXml,
                     @"<Eq>\s*<FieldRef Name=['""](\w+)['""]\s*/>\s*<Value[^>]*>([^<]*)</Value>\s*</Eq>"))
        {
            var (field, value) = (eq.Groups[1].Value, eq.Groups[2].Value);
            items = items.Where(i => i[field]?.ToString() == value);
        }
        var after = position?.LastId ?? 0;
        var ordered = items.OrderBy(i => (int)i["ID"]!).Where(i => (int)i["ID"]! > after).ToList();
        var limit = Regex.Match(viewXml, @"<RowLimit[^>]*>(\d+)</RowLimit>");
        var size = limit.Success ? int.Parse(limit.Groups[1].Value) : ordered.Count;
        _items = ordered.Take(size).ToList();
        ListItemCollectionPosition = ordered.Count > size
            ? new ListItemCollectionPosition { LastId = (int)_items[^1]["ID"]! }
            : null;
    }
}

public class ListItemCollectionPosition
{
    /// <summary>
    /// The library's position exposes a PagingInfo string. This stub keeps only an internal last
    /// ID, so a caller cannot read or build paging information from it.
    /// </summary>
    internal int LastId { get; init; }
}

public class CamlQuery
{
    public string ViewXml { get; set; } = "";
    public string? FolderServerRelativeUrl { get; set; }
    public ListItemCollectionPosition? ListItemCollectionPosition { get; set; }

    public static CamlQuery CreateAllItemsQuery() => new() { ViewXml = "<View Scope='RecursiveAll'><Query></Query></View>" };
}

public class ResourcePath
{
    private ResourcePath(string url) { Url = url; }

    internal string Url { get; }

    public static ResourcePath FromDecodedUrl(string url) => new(url);
}

public class MoveCopyOptions
{
    public bool KeepBoth { get; set; }
    public bool ResetAuthorAndCreatedOnCopy { get; set; }
}

public static class MoveCopyUtil
{
    public static void CopyFileByPath(ClientContext ctx, ResourcePath source, ResourcePath destination, bool overwrite, MoveCopyOptions options) =>
        ctx.Queue(() => Transfer(ctx.Data, source.Url, destination.Url, overwrite, options, move: false));

    public static void MoveFileByPath(ClientContext ctx, ResourcePath source, ResourcePath destination, bool overwrite, MoveCopyOptions options) =>
        ctx.Queue(() => Transfer(ctx.Data, source.Url, destination.Url, overwrite, options, move: true));

    /// <summary>Copies or moves a file between any two folders of the tenant, by absolute URL.</summary>
    private static void Transfer(StandInTenant data, string sourceUrl, string destinationUrl, bool overwrite, MoveCopyOptions options, bool move)
    {
        var source = FindFolder(data, Web.Parent(sourceUrl))?.Files.FirstOrDefault(f => ClientContext.Same(f.Name, Web.Leaf(sourceUrl)))
                     ?? throw new ServerException($"File Not Found. {sourceUrl} does not exist.");
        var target = FindFolder(data, Web.Parent(destinationUrl))
                     ?? throw new ServerException($"File Not Found. The folder of {destinationUrl} does not exist.");
        var name = Web.Leaf(destinationUrl);
        var existing = target.Files.FirstOrDefault(f => ClientContext.Same(f.Name, name));
        if (existing is not null && options.KeepBoth)
        {
            var n = 1;
            while (target.Files.Any(f => ClientContext.Same(f.Name, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}"))) n++;
            name = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
        }
        else if (existing is not null && !overwrite)
            throw new ServerException($"The destination file {destinationUrl} already exists.");
        else if (existing is not null)
            target.Files.Remove(existing);

        // MoveCopyOptions.ResetAuthorAndCreatedOnCopy is not read, so the copy keeps the source's
        // author and created date even when the option is set. In that case the library gives the
        // copy the calling user and the copy time instead.
        target.Files.Add(new FileData
        {
            Name = name, Content = source.Content, Bytes = source.Bytes, Length = source.Length,
            Created = source.Created, Modified = source.Modified, Author = source.Author, ModifiedBy = source.ModifiedBy,
        });
        data.LinkFolder(target);
        if (move) source.Folder.Files.Remove(source);
    }

    private static FolderData? FindFolder(StandInTenant data, string absoluteUrl) =>
        data.WebOf(absoluteUrl) is { } web ? Web.FindFolder(web, Uri.UnescapeDataString(new Uri(absoluteUrl).AbsolutePath)) : null;
}

public class RecycleBinItem
{
    internal RecycleBinItem(RecycleBinItemData node) { Node = node; }

    internal RecycleBinItemData Node { get; }

    public RecycleBinItemType ItemType => RecycleBinItemType.File;
    public string Title => Node.Title;
    public long Size => Node.Size;
    public string? DirName => Node.DirName;
    public string? LeafName => Node.LeafName;
    public DateTime DeletedDate => Node.DeletedDate;
}

public class RecycleBinItemCollection : ClientObjectCollection<RecycleBinItem>
{
    private readonly SiteData _site;

    internal RecycleBinItemCollection(ClientContext ctx, SiteData site) : base(ctx) { _site = site; }

    internal override IEnumerable<RecycleBinItem> Items() => _site.RecycleBin.Select(i => new RecycleBinItem(i));
}
