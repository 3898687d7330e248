/*
 * Three choices, Skip, Overwrite and Rename, for resolving a conflict.
 */
namespace SharepointToolbox.Core.Models;

public enum ConflictPolicy
{
    Skip,
    Overwrite,
    Rename,
}
