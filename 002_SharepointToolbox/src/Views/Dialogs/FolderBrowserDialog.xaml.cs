/*
 * A WPF dialog for choosing a SharePoint document library, a folder inside it and, optionally,
 * files, all through one CSOM ClientContext. When the window loads it queries the visible document
 * libraries and adds one tree node per library. Each node carries a FolderNodeInfo and a
 * placeholder child, so its contents are fetched only when it is first expanded. Expanding a node
 * loads its storage totals, pages through its direct children, fetches subfolder metrics in one
 * batch, and adds subfolder nodes plus, in file-selection mode, checkbox leaves. Callers read
 * SelectedLibrary, SelectedFolderPath and SelectedFilePaths after DialogResult is true.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace SharepointToolbox.Views.Dialogs;

public partial class FolderBrowserDialog : Window
{
    /// <summary>
    /// Shared by every query in the dialog; each handler queues loads on it and then runs them in
    /// one retry-wrapped round trip.
    /// </summary>
    private readonly ClientContext _ctx;
    private readonly bool _allowFileSelection;
    private readonly bool _allowFolderCreation;

    /// <summary>
    /// Library title of the currently selected node (or of the parent library when a folder is selected).
    /// </summary>
    public string SelectedLibrary { get; private set; } = string.Empty;

    /// <summary>
    /// Relative folder path within the library (empty = library root).
    /// </summary>
    public string SelectedFolderPath { get; private set; } = string.Empty;

    /// <summary>
    /// Relative file paths of checked files (FolderPath/FileName within the library).
    /// Only populated when allowFileSelection = true and at least one file checkbox is checked.
    /// </summary>
    public IReadOnlyList<string> SelectedFilePaths { get; private set; } = System.Array.Empty<string>();

    /// <summary>
    /// Holds every file checkbox created in any expanded folder, so Select_Click can gather ticks
    /// outside the current selection and OnClosed can unhook them.
    /// </summary>
    private readonly List<CheckBox> _fileCheckboxes = new();
    /// <summary>
    /// Holds every folder node, library roots included, so that OnClosed can detach Expanded from
    /// each one.
    /// </summary>
    private readonly List<TreeViewItem> _folderNodes = new();

    public FolderBrowserDialog(
        ClientContext ctx,
        bool allowFileSelection = false,
        bool allowFolderCreation = false)
    {
        InitializeComponent();

        _ctx = ctx;
        _allowFileSelection = allowFileSelection;
        _allowFolderCreation = allowFolderCreation;

        // The action bar is shown only in creation mode; the New Folder button is also enabled
        // only when _allowFolderCreation is true.
        if (allowFolderCreation)
            ActionBar.Visibility = Visibility.Visible;

        // The library query runs in the async OnLoaded handler rather than in the constructor.
        Loaded += OnLoaded;
    }

    // -------------------------------------------------------------------------
    // Load document libraries on dialog open
    // -------------------------------------------------------------------------

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var web = _ctx.Web;
            // The Where filter goes into the query, so only non-hidden document libraries come
            // back; the result stays empty until the query below executes.
            var lists = _ctx.LoadQuery(
                web.Lists.Include(
                    l => l.Title, l => l.Hidden, l => l.BaseType,
                    l => l.RootFolder.ServerRelativeUrl)
                .Where(l => !l.Hidden && l.BaseType == BaseType.DocumentLibrary));

            // Progress reports are discarded here and the call cannot be cancelled.
            await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(
                _ctx, new Progress<Core.Models.OperationProgress>(), CancellationToken.None);

            foreach (var lib in lists)
            {
                // The trailing slash is trimmed so the root URL matches the form of folder URLs,
                // e.g. "/sites/a/Docs/" becomes "/sites/a/Docs".
                var rootFolderUrl = lib.RootFolder.ServerRelativeUrl.TrimEnd('/');
                // An empty RelativePath marks the library root.
                var info = new FolderNodeInfo(lib.Title, string.Empty, rootFolderUrl);
                var node = MakeFolderNode(lib.Title, info);
                FolderTree.Items.Add(node);
            }

            StatusText.Text = $"{FolderTree.Items.Count} libraries loaded.";
        }
        catch (System.Exception ex)
        {
            // On failure the tree keeps whatever nodes were added before the exception.
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    // -------------------------------------------------------------------------
    // Node factory and lazy expansion
    // -------------------------------------------------------------------------

    private TreeViewItem MakeFolderNode(string name, FolderNodeInfo info)
    {
        var node = new TreeViewItem { Header = name, Tag = info };
        // The placeholder makes the expander arrow appear; FolderNode_Expanded and NewFolder_Click
        // treat a node whose only child is "Loading..." as not yet loaded.
        node.Items.Add(new TreeViewItem { Header = "Loading..." });
        // Expanded is a bubbling routed event, so a parent's handler also runs when a child
        // expands; the placeholder check makes that a no-op.
        node.Expanded += FolderNode_Expanded;
        _folderNodes.Add(node);
        return node;
    }

    private async void FolderNode_Expanded(object sender, RoutedEventArgs e)
    {
        if (sender is not TreeViewItem node || node.Tag is not FolderNodeInfo info)
            return;

        // Only load if we have the placeholder
        if (node.Items.Count != 1 ||
            node.Items[0] is not TreeViewItem { Header: "Loading..." })
            return;

        // Clearing before the first await means a second Expanded during loading finds no
        // placeholder and returns, so each folder loads at most once; after an error it is not
        // retried.
        node.Items.Clear();

        try
        {
            var folder = _ctx.Web.GetFolderByServerRelativeUrl(info.ServerRelativeUrl);
            _ctx.Load(folder,
                f => f.StorageMetrics.TotalSize,
                f => f.StorageMetrics.TotalFileCount);

            // Load the library list entity once for paginated folder/file enumeration
            var list = _ctx.Web.Lists.GetByTitle(info.LibraryTitle);
            // The pagination helper needs the list object, and it is loaded in the same round trip
            // as the folder metrics.
            _ctx.Load(list, l => l.Title);

            var progress = new Progress<Core.Models.OperationProgress>();
            await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(
                _ctx, progress, CancellationToken.None);

            // Update own header with aggregated totals
            var displayName =
                info.LibraryTitle == info.RelativePath || string.IsNullOrEmpty(info.RelativePath)
                    ? (string)node.Header
                    : Path.GetFileName(info.RelativePath);
            // The header is rebuilt from the path, not the current header, so stats are not
            // appended twice: RelativePath "A/B" gives "B", and the library root keeps its title.
            node.Header = FormatFolderHeader(displayName,
                folder.StorageMetrics.TotalFileCount,
                folder.StorageMetrics.TotalSize);

            // Paginated enumeration of direct children
            var subFolders     = new List<(string Name, string ServerRelative)>();
            var filesInFolder  = new List<(string Name, long SizeBytes, string ServerRelative)>();

            // With recursive false only direct children are returned, and only the four fields
            // read below are requested.
            await foreach (var item in Core.Helpers.SharePointPaginationHelper.GetItemsInFolderAsync(
                _ctx, list, info.ServerRelativeUrl, recursive: false,
                viewFields: new[] { "FSObjType", "FileLeafRef", "FileRef", "File_x0020_Size" }))
            {
                var fsObjType    = item["FSObjType"]?.ToString();
                var itemName     = item["FileLeafRef"]?.ToString()    ?? string.Empty;
                var itemFileRef  = item["FileRef"]?.ToString()        ?? string.Empty;

                // FSObjType "1" marks a folder and "0" a file; any other value is ignored.
                if (fsObjType == "1")
                {
                    // Folder — skip internal system folders
                    if (!itemName.StartsWith("_") && itemName != "Forms")
                        subFolders.Add((itemName, itemFileRef));
                }
                else if (fsObjType == "0" && _allowFileSelection)
                {
                    // A missing or unparsable size leaves size at 0, which is shown as "0 B".
                    long.TryParse(item["File_x0020_Size"]?.ToString() ?? "0", out var size);
                    filesInFolder.Add((itemName, size, itemFileRef));
                }
            }

            // Collect sub-folder metrics in one batched round-trip
            var metricFolders = subFolders
                .Select(sf => _ctx.Web.GetFolderByServerRelativeUrl(sf.ServerRelative))
                .ToList();

            // metricFolders keeps the order of subFolders, so the loop below pairs them by index
            // i.
            foreach (var mf in metricFolders)
            {
                _ctx.Load(mf,
                    f => f.StorageMetrics.TotalSize,
                    f => f.StorageMetrics.TotalFileCount);
            }

            // With no subfolders the extra round trip is skipped.
            if (metricFolders.Count > 0)
            {
                await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(
                    _ctx, progress, CancellationToken.None);
            }

            // Add sub-folder nodes with stats
            for (int i = 0; i < subFolders.Count; i++)
            {
                var (sfName, sfRef) = subFolders[i];
                // Children of the root get the bare name, e.g. "A"; deeper ones append to the
                // parent, e.g. "A/B".
                var sfRelPath = string.IsNullOrEmpty(info.RelativePath)
                    ? sfName
                    : info.RelativePath + "/" + sfName;

                // sfRef is the server-relative FileRef, used later to expand this node or to
                // create folders under it.
                var sfInfo = new FolderNodeInfo(info.LibraryTitle, sfRelPath, sfRef);
                var sfNode = MakeFolderNode(
                    FormatFolderHeader(sfName,
                        metricFolders[i].StorageMetrics.TotalFileCount,
                        metricFolders[i].StorageMetrics.TotalSize),
                    sfInfo);
                node.Items.Add(sfNode);
            }

            // In file-selection mode, add file leaf nodes with checkboxes
            if (_allowFileSelection)
            {
                foreach (var (fileName, sizeBytes, fileRef) in filesInFolder)
                {
                    var fileRelPath = string.IsNullOrEmpty(info.RelativePath)
                        ? fileName
                        : info.RelativePath + "/" + fileName;

                    // The FileNodeInfo tag is what Select_Click reads to build SelectedFilePaths.
                    var checkBox = new CheckBox
                    {
                        Content = fileName + "   (" + FormatSize(sizeBytes) + ")",
                        Tag = new FileNodeInfo(info.LibraryTitle, fileRelPath),
                        Margin = new Thickness(4, 2, 0, 2)
                    };
                    checkBox.Checked   += FileCheckbox_Toggled;
                    checkBox.Unchecked += FileCheckbox_Toggled;
                    _fileCheckboxes.Add(checkBox);

                    // File leaves carry no FolderNodeInfo, so selecting one only disables New
                    // Folder and keeps the previous library and path.
                    var fileNode = new TreeViewItem { Header = checkBox, Focusable = false };
                    node.Items.Add(fileNode);
                }
            }
        }
        catch (Exception ex)
        {
            // The error item replaces the placeholder, so the folder stays in the failed state.
            node.Items.Add(new TreeViewItem { Header = "Error: " + ex.Message });
        }
    }

    // -------------------------------------------------------------------------
    // Header formatting: "Name   (N files, X MB)" / "Name" for empty folders
    // -------------------------------------------------------------------------

    private static string FormatFolderHeader(string name, long fileCount, long totalBytes)
    {
        // A zero or negative count shows the bare name, with no size.
        if (fileCount <= 0)
            return name;
        return $"{name}   ({fileCount} files, {FormatSize(totalBytes)})";
    }

    // -------------------------------------------------------------------------
    // Human-readable file size (1 MB = 1048576 bytes)
    // -------------------------------------------------------------------------

    private static string FormatSize(long bytes)
    {
        // Binary units with two decimals: 1_572_864 bytes gives "1.50 MB", 1023 gives "1023 B",
        // and zero or negative gives "0 B".
        if (bytes <= 0) return "0 B";
        if (bytes >= 1_073_741_824L) return $"{bytes / (double)1_073_741_824L:F2} GB";
        if (bytes >= 1_048_576L)     return $"{bytes / (double)1_048_576L:F2} MB";
        if (bytes >= 1024L)          return $"{bytes / (double)1024:F2} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Selecting a library or folder records its library and relative path and enables Select; a
    /// placeholder, error or file item keeps the earlier selection.
    /// </summary>
    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is TreeViewItem selected &&
            selected.Tag is FolderNodeInfo info)
        {
            SelectedLibrary = info.LibraryTitle;
            SelectedFolderPath = info.RelativePath;
            SelectButton.IsEnabled = true;
            NewFolderButton.IsEnabled = _allowFolderCreation;
        }
        else
        {
            NewFolderButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Every checkbox created so far is scanned, not only those under the selected folder.
    /// </summary>
    private void FileCheckbox_Toggled(object sender, RoutedEventArgs e)
    {
        // Unticking every file leaves Select enabled only when a folder or library was selected.
        bool anyChecked = _fileCheckboxes.Any(c => c.IsChecked == true);
        SelectButton.IsEnabled = anyChecked || !string.IsNullOrEmpty(SelectedLibrary);
    }

    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        // New Folder needs a selected library or folder node; any other selection returns
        // silently.
        if (FolderTree.SelectedItem is not TreeViewItem node ||
            node.Tag is not FolderNodeInfo info)
            return;

        var dlg = new InputDialog("New folder name:", string.Empty) { Owner = this };
        if (dlg.ShowDialog() != true)
            return;

        // A name that is empty after trimming cancels the creation without a message.
        var name = dlg.ResponseText.Trim();
        if (string.IsNullOrEmpty(name))
            return;

        try
        {
            var parentFolder = _ctx.Web.GetFolderByServerRelativeUrl(info.ServerRelativeUrl);
            // The add is only queued here; it is sent in the round trip below, and a rejection
            // from the server ends up in the status text.
            var created = parentFolder.Folders.Add(name);
            _ctx.Load(created, f => f.ServerRelativeUrl, f => f.Name);

            var progress = new Progress<Core.Models.OperationProgress>();
            await Core.Helpers.ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(
                _ctx, progress, CancellationToken.None);

            // The path uses the name the server returned, not the typed text.
            var childRelPath = string.IsNullOrEmpty(info.RelativePath)
                ? created.Name
                : info.RelativePath + "/" + created.Name;

            var childInfo = new FolderNodeInfo(info.LibraryTitle, childRelPath, created.ServerRelativeUrl);
            var childNode = MakeFolderNode(created.Name, childInfo);

            // Expanding loads the parent's children if they still hold the placeholder, and that
            // load lists the new folder too, so the node is added here only to loaded children.
            var loaded = node.Items.Count != 1 || node.Items[0] is not TreeViewItem { Header: "Loading..." };
            node.IsExpanded = true;
            if (loaded)
                node.Items.Add(childNode);

            // The status shows the server-relative URL of the new folder.
            StatusText.Text = "Created: " + created.ServerRelativeUrl;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        // Each path is relative to its own file's library; ticked files may come from several
        // libraries.
        SelectedFilePaths = _fileCheckboxes
            .Where(c => c.IsChecked == true && c.Tag is FileNodeInfo)
            .Select(c => ((FileNodeInfo)c.Tag!).RelativePath)
            .ToList();

        // The library is inferred from the files when no folder was ever selected, or when no
        // ticked file lies in the last selected folder's library. Otherwise that folder's library
        // is returned.
        if (SelectedFilePaths.Count > 0 && !_fileCheckboxes.Any(
                c => c.IsChecked == true && c.Tag is FileNodeInfo f && f.LibraryTitle == SelectedLibrary))
        {
            // Infer library from first selected file
            var first = _fileCheckboxes.First(
                c => c.IsChecked == true && c.Tag is FileNodeInfo);
            // For example, with no folder ever selected (SelectedLibrary empty) and a ticked file
            // in "Docs", the result is library "Docs" with an empty folder path.
            SelectedLibrary = ((FileNodeInfo)first.Tag!).LibraryTitle;
            SelectedFolderPath = string.Empty;
        }
        // Setting DialogResult ends ShowDialog with true; Close is also called explicitly.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A false result tells the caller to ignore the Selected properties.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Handlers attached in code are removed here; SelectedFilePaths is its own list from ToList,
    /// so clearing _fileCheckboxes leaves it intact.
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        Loaded -= OnLoaded;
        foreach (var node in _folderNodes)
            node.Expanded -= FolderNode_Expanded;
        _folderNodes.Clear();
        foreach (var cb in _fileCheckboxes)
        {
            cb.Checked -= FileCheckbox_Toggled;
            cb.Unchecked -= FileCheckbox_Toggled;
        }
        _fileCheckboxes.Clear();
        base.OnClosed(e);
    }

    // -------------------------------------------------------------------------
    // Private record types
    // -------------------------------------------------------------------------

    private record FolderNodeInfo(
        string LibraryTitle,
        string RelativePath,
        string ServerRelativeUrl);

    /// <summary>
    /// Unlike FolderNodeInfo it has no server URL, since files are never expanded or used as
    /// parents.
    /// </summary>
    private record FileNodeInfo(
        string LibraryTitle,
        string RelativePath);
}
