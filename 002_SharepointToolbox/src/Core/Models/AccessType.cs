namespace SharepointToolbox.Core.Models;

/// <summary>
/// How a principal holds a permission.
/// </summary>
public enum AccessType
{
    Direct,
    Group,
    Inherited,
}
