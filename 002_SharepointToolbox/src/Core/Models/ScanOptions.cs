/*
 * Defaults scan folders one level deep, skipping inherited entries and subsites.
 */
namespace SharepointToolbox.Core.Models;
public record ScanOptions(bool IncludeInherited = false, bool ScanFolders = true, int FolderDepth = 1, bool IncludeSubsites = false);
