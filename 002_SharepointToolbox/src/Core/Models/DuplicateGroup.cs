/*
 * Holds the items of one duplicate group under its key and name.
 */
namespace SharepointToolbox.Core.Models;

public class DuplicateGroup
{
    public string GroupKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<DuplicateItem> Items { get; set; } = new();
}
