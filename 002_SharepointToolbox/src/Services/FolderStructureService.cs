using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Creates SharePoint folder hierarchies from a list of FolderStructureRow templates.
///
/// Each row contains up to 4 levels (Level1-Level4). We build a deduplicated set
/// of full server-relative paths, sort them parent-before-child, then create each
/// folder via ExecuteQueryRetryAsync.
///
/// A failure on one path is caught by BulkOperationRunner and recorded as a per-item
/// failure — creation of subsequent folders continues.
/// </summary>
public class FolderStructureService : IFolderStructureService
{
    /// <summary>
    /// Creates the folder structure defined by <paramref name="rows"/> in the specified library.
    /// </summary>
    /// <param name="ctx">Authenticated SharePoint client context for the target site.</param>
    /// <param name="libraryTitle">
    /// Title of the document library (e.g. "Documents"). The RootFolder server-relative URL
    /// is prepended to each row path to form the full folder path.
    /// </param>
    /// <param name="rows">Folder structure rows loaded from CSV via CsvValidationService.</param>
    /// <param name="progress">Progress reporter called after each folder attempt.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<BulkOperationSummary<string>> CreateFoldersAsync(
        ClientContext ctx,
        string libraryTitle,
        IReadOnlyList<FolderStructureRow> rows,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        var list = ctx.Web.Lists.GetByTitle(libraryTitle);
        ctx.Load(list, l => l.RootFolder.ServerRelativeUrl);
        await ctx.ExecuteQueryRetryAsync(progress, ct);

        // No trailing slash, so joining with "/" + path never gives a double slash.
        var baseUrl = list.RootFolder.ServerRelativeUrl.TrimEnd('/');

        // BuildUniquePaths returns paths sorted parent-before-child (shallowest first)
        var uniquePaths = BuildUniquePaths(rows);

        return await BulkOperationRunner.RunAsync(
            items: uniquePaths,
            processItem: async (path, idx, token) =>
            {
                var fullPath = baseUrl + "/" + path;
                // Folders.Add on the Web with a full server-relative path; the parent must already
                // exist, which the depth sort makes sure of.
                ctx.Web.Folders.Add(fullPath);
                await ctx.ExecuteQueryRetryAsync(progress, token);
                Serilog.Log.Information("Created folder: {Path}", fullPath);
            },
            progress: progress,
            ct: ct,
            maxConcurrency: 1);  // Sequential — parent folders must be created before children.
    }

    /// <summary>
    /// Expands folder structure rows into a deduplicated, parent-before-child sorted list of
    /// relative folder paths (relative to library root, no leading slash).
    ///
    /// Example: rows ["TeamA/2026", "TeamA/2025"] produces ["TeamA", "TeamA/2025", "TeamA/2026"].
    /// "TeamA" is shared and appears only once.
    /// </summary>
    internal static IReadOnlyList<string> BuildUniquePaths(IReadOnlyList<FolderStructureRow> rows)
    {
        // Use OrdinalIgnoreCase for dedup — SharePoint folder names are case-insensitive.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Blank levels are dropped rather than ending the row, so Level1="A", Level2="",
        // Level3="C" gives "A/C".
        foreach (var row in rows)
        {
            // Collect non-empty levels in order
            var levels = new[]
                {
                    row.Level1, row.Level2, row.Level3, row.Level4
                }
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToArray();

            // Iterate through each prefix so intermediate paths are added.
            // "A/B/C" adds "A", "A/B", "A/B/C"
            var current = string.Empty;
            foreach (var level in levels)
            {
                // Each level is trimmed, but a '/' inside a level still counts as extra depth.
                current = string.IsNullOrEmpty(current)
                    ? level.Trim()
                    : current + "/" + level.Trim();
                // Case-insensitive, so "TeamA" and "teama" are kept once; the first spelling seen
                // wins.
                seen.Add(current);
            }
        }

        // Sort parent-before-child: paths with fewer '/' separators come first.
        // Secondary sort by path string for deterministic ordering (OrdinalIgnoreCase).
        return seen
            .OrderBy(p => p.Count(c => c == '/'))
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
