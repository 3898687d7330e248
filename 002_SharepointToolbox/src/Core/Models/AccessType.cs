namespace SharepointToolbox.Core.Models;

/// <summary>
/// How a principal holds a permission.
/// </summary>
public enum AccessType
{
    Direct,
    Group,   // granted through a SharePoint group
    Inherited,
}
