namespace SharepointToolbox.Core.Models;

/// <summary>
/// Per-run knobs for the file-version cleanup scanner.
/// </summary>
/// <param name="LibraryTitles">
/// Document-library titles to scan on the site. An empty list means
/// "every document library on the site" (the scanner enumerates).
/// </param>
/// <param name="KeepLast">
/// Always retain the N most-recent versions of every file. Default = 5.
/// </param>
/// <param name="KeepFirst">
/// Optionally retain the original (oldest) version in addition to the
/// most recent. Useful when audit/legal wants the very first revision
/// preserved. Defaults to <c>false</c>.
/// </param>
public record VersionCleanupOptions(
    IReadOnlyList<string> LibraryTitles,
    int KeepLast,
    bool KeepFirst)
{
    /// <summary>
    /// Default options: no library filter (scan every document library),
    /// keep the last 5 versions, don't force-keep the first version.
    /// </summary>
    public static VersionCleanupOptions Default => new(
        LibraryTitles: [],
        KeepLast: 5,
        KeepFirst: false);
}
