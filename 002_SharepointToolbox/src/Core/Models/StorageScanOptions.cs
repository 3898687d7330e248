namespace SharepointToolbox.Core.Models;

/// <summary>
/// All parameters are optional, so a bare instance scans one row per library at library depth,
/// skipping subsites.
/// </summary>
public record StorageScanOptions(
    bool PerLibrary = true,       // one row per doc library
    bool IncludeSubsites = false,
    int FolderDepth = 0,          // 0 = library only; 1 = one level; 2 = two levels
    // Per-library toggles. All default true (include everything).
    bool IncludeHiddenLibraries = true,
    bool IncludePreservationHold = true,
    bool IncludeListAttachments = true,
    // Site-level toggle for the recycle bin. Defaults to true.
    bool IncludeRecycleBin = true
);
