/*
 * Plain data classes for a site template: each library holds top-level folders, each folder nests
 * its own child folders as a tree, and permission groups carry role definitions by name.
 */
namespace SharepointToolbox.Core.Models;

// ---------------------------------------------------------------------------
// Template data models
// ---------------------------------------------------------------------------

public class TemplateLibraryInfo
{
    public string Name { get; set; } = string.Empty;
    public string BaseType { get; set; } = string.Empty;
    public int BaseTemplate { get; set; }  // 101=DocLibrary, 109=PictureLibrary, 700=Asset
    public List<TemplateFolderInfo> Folders { get; set; } = [];
}

public class TemplateFolderInfo
{
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;  // e.g., "SubFolder1/SubFolder2"
    /// <summary>
    /// Same type as the parent, so nesting depth is set by the data alone.
    /// </summary>
    public List<TemplateFolderInfo> Children { get; set; } = [];
}

public class TemplatePermissionGroup
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, so callers can add names without a null check.
    /// </summary>
    public List<string> RoleDefinitions { get; set; } = [];
}
