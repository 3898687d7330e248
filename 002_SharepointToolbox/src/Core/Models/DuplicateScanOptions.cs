namespace SharepointToolbox.Core.Models;

/// <summary>
/// User-selected options for a duplicate scan.
/// MatchSize / MatchCreated / MatchModified / MatchSubfolderCount / MatchFileCount toggle which
/// metadata fields become part of the duplicate identity key.
/// IncludeSubsites extends the scan into the subsites of the target site.
/// Library restricts the scan to a single document library; null means "all".
/// </summary>
public record DuplicateScanOptions(
    string Mode = "Files",
    bool MatchSize = true,
    bool MatchCreated = false,
    bool MatchModified = false,
    bool MatchSubfolderCount = false,
    bool MatchFileCount = false,
    bool IncludeSubsites = false,
    string? Library = null);
