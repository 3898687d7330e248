/*
 * Describes a captured site template: its source, type, capture time, which parts to capture, and
 * the captured settings, logo, libraries and permission groups. SiteTemplateOptions flags all
 * default to true, so a new options object asks for everything. Settings and Logo may be null,
 * while both lists start empty.
 */
namespace SharepointToolbox.Core.Models;

public class SiteTemplate
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless the setter replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string SiteType { get; set; } = string.Empty;
    /// <summary>
    /// Holds DateTime.MinValue until assigned.
    /// </summary>
    public DateTime CapturedAt { get; set; }
    public SiteTemplateOptions Options { get; set; } = new();
    public TemplateSettings? Settings { get; set; }
    public TemplateLogo? Logo { get; set; }
    public List<TemplateLibraryInfo> Libraries { get; set; } = new();
    public List<TemplatePermissionGroup> PermissionGroups { get; set; } = new();
}

public class TemplateSettings
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Zero until set.
    /// </summary>
    public int Language { get; set; }
}

public class TemplateLogo
{
    /// <summary>
    /// Server-relative path of the logo on the captured site (e.g. "/SiteAssets/LogoStD.png").
    /// Empty when no logo is set or capture was skipped.
    /// </summary>
    public string LogoUrl { get; set; } = string.Empty;
}

public class SiteTemplateOptions
{
    public bool CaptureLibraries { get; set; } = true;
    public bool CaptureFolders { get; set; } = true;
    public bool CapturePermissionGroups { get; set; } = true;
    public bool CaptureLogo { get; set; } = true;
    public bool CaptureSettings { get; set; } = true;
}
