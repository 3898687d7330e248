using System.IO;
using System.Text;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Generates per-user CSV access report files on demand.
/// Pure string generation for BuildCsv; WriteAsync writes multiple user files to disk.
/// </summary>
public class UserAccessCsvExportService
{
    private static string BuildDataHeader()
    {
        var tr = TranslationSource.Instance;
        // Column order here must match the value order in BuildCsv and in the flat rows of
        // WriteSingleFileAsync. Only the last three headers are fixed English text; the rest are
        // translated.
        return $"\"{tr["report.col.site"]}\",\"{tr["report.col.object_type"]}\",\"{tr["report.col.object"]}\",\"{tr["report.col.url"]}\",\"{tr["report.col.permission_level"]}\",\"{tr["report.col.access_type"]}\",\"{tr["report.col.granted_through"]}\",\"TargetLabel\",\"TargetUrl\",\"SharingLinkType\"";
    }

    /// <summary>
    /// Builds the CSV content for a single user from their flat access entries.
    /// Includes a user summary header section before the data.
    /// </summary>
    public string BuildCsv(string userDisplayName, string userLogin, IReadOnlyList<UserAccessEntry> entries)
    {
        var tr           = TranslationSource.Instance;
        var sb           = new StringBuilder();
        // Sites are counted by distinct URL, not by title.
        var distinctSites = entries.Select(e => e.SiteUrl).Distinct().Count();
        var highPrivCount = entries.Count(e => e.IsHighPrivilege);

        sb.AppendLine($"\"{tr["report.title.user_access"]}\"");
        sb.AppendLine($"\"{tr["report.col.user"]}\",{Csv($"{userDisplayName} ({userLogin})")}");
        sb.AppendLine($"\"{tr["report.stat.total_accesses"]}\",\"{entries.Count}\"");
        sb.AppendLine($"\"{tr["report.col.sites"]}\",\"{distinctSites}\"");
        sb.AppendLine($"\"{tr["report.stat.high_privilege"]}\",\"{highPrivCount}\"");
        // The timestamp uses local time with no time-zone marker.
        sb.AppendLine($"\"{tr["report.text.generated"]}\",\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");
        sb.AppendLine();
        sb.AppendLine(BuildDataHeader());

        foreach (var entry in entries)
        {
            sb.AppendLine(string.Join(",",
                Csv(entry.SiteTitle), Csv(entry.ObjectType), Csv(entry.ObjectTitle), Csv(entry.ObjectUrl),
                Csv(entry.PermissionLevel), Csv(entry.AccessType.ToString()), Csv(entry.GrantedThrough),
                Csv(entry.TargetLabel ?? string.Empty), Csv(entry.TargetUrl ?? string.Empty), Csv(entry.SharingLinkType ?? string.Empty)));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes one CSV file per user to the specified directory.
    /// File name format: audit_{login}_{date}.csv
    /// </summary>
    public async Task WriteAsync(
        IReadOnlyList<UserAccessEntry> allEntries,
        string directoryPath,
        CancellationToken ct)
    {
        // The directory is created here, or left as is if it already exists. The split-mode
        // methods below do not create any directory.
        Directory.CreateDirectory(directoryPath);

        // The date is taken once so every file from this call carries the same date, even if the
        // run passes midnight.
        var dateStr = DateTime.Now.ToString("yyyy-MM-dd");

        // Logins are grouped by exact string match, so logins that differ only in letter case
        // produce separate files.
        var byUser = allEntries.GroupBy(e => e.UserLogin);
        foreach (var userGroup in byUser)
        {
            // Cancellation is checked before each file. The token is also passed to the write, so
            // cancelling can stop the run partway through a set of files.
            ct.ThrowIfCancellationRequested();

            var userLogin       = userGroup.Key;
            // Every GroupBy group holds at least one entry, so First() cannot fail here. If a
            // login has several display names, the first entry's name is used.
            var userDisplayName = userGroup.First().UserDisplayName;
            var userEntries     = userGroup.ToList();
            // Each invalid file-name character becomes '_', so "a/b" and "a_b" map to the same
            // name. Those two users would then write the same path on the same date.
            var safeName        = SanitizeFileName(userLogin);
            var fileName        = $"audit_{safeName}_{dateStr}.csv";
            var filePath        = Path.Combine(directoryPath, fileName);
            var csv             = BuildCsv(userDisplayName, userLogin, userEntries);

            await ExportFileWriter.WriteCsvAsync(filePath, csv, ct);
        }
    }

    /// <summary>
    /// Writes one CSV file per site to the base directory.
    /// Groups entries by site URL; derives a human-readable site label for each file name.
    /// </summary>
    public async Task WriteBySiteAsync(
        IReadOnlyList<UserAccessEntry> allEntries,
        string basePath,
        CancellationToken ct,
        bool mergePermissions = false)
    {
        // Sites are grouped by both URL and title. If one URL appears with two different titles,
        // it forms two groups, and each group gets its own label and file.
        var bySite = allEntries.GroupBy(e => (e.SiteUrl, e.SiteTitle));
        // Sites sharing a label (e.g. the same title) get numbered files instead of overwriting.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var siteGroup in bySite)
        {
            ct.ThrowIfCancellationRequested();

            var siteLabel    = ReportSplitHelper.DeriveSiteLabel(siteGroup.Key.SiteUrl, siteGroup.Key.SiteTitle);
            var resolvedPath = ReportSplitHelper.BuildUniquePartitionPath(basePath, siteLabel, usedPaths);

            await WriteSingleFileAsync(siteGroup.ToList(), resolvedPath, ct, mergePermissions);
        }
    }

    /// <summary>
    /// Writes multi-file CSV output according to the chosen split mode.
    /// Single = one consolidated file; BySite = one file per site; ByUser = one file per user.
    /// </summary>
    /// <param name="allEntries">All permission entries to write.</param>
    /// <param name="basePath">Output directory or base file path depending on mode.</param>
    /// <param name="splitMode">Chosen split mode.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="mergePermissions">When true, consolidates rows via PermissionConsolidator before writing.</param>
    public async Task WriteAsync(
        IReadOnlyList<UserAccessEntry> allEntries,
        string basePath,
        ReportSplitMode splitMode,
        CancellationToken ct,
        bool mergePermissions = false)
    {
        // A split mode not listed here writes nothing and returns without error.
        switch (splitMode)
        {
            case ReportSplitMode.Single:
                await WriteSingleFileAsync(allEntries, basePath, ct, mergePermissions);
                break;
            case ReportSplitMode.BySite:
                await WriteBySiteAsync(allEntries, basePath, ct, mergePermissions);
                break;
            case ReportSplitMode.ByUser:
                await WriteByUserAsync(allEntries, basePath, ct, mergePermissions);
                break;
        }
    }

    /// <summary>
    /// Writes one CSV file per user using ReportSplitHelper.BuildPartitionPath.
    /// All entries for a given user across all sites are written to a single file
    /// whose path is derived from the base path and the sanitized login.
    /// </summary>
    /// <param name="allEntries">All permission entries to write.</param>
    /// <param name="basePath">Base file path chosen by the user in the save dialog.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="mergePermissions">When true, consolidates rows via PermissionConsolidator before writing.</param>
    public async Task WriteByUserAsync(
        IReadOnlyList<UserAccessEntry> allEntries,
        string basePath,
        CancellationToken ct,
        bool mergePermissions = false)
    {
        var byUser = allEntries.GroupBy(e => e.UserLogin);
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var userGroup in byUser)
        {
            ct.ThrowIfCancellationRequested();

            // This uses ReportSplitHelper.SanitizeFileName, not the private SanitizeFileName below
            // that the older per-user WriteAsync uses.
            var safeName     = ReportSplitHelper.SanitizeFileName(userGroup.Key);
            var resolvedPath = ReportSplitHelper.BuildUniquePartitionPath(basePath, safeName, usedPaths);

            await WriteSingleFileAsync(userGroup.ToList(), resolvedPath, ct, mergePermissions);
        }
    }

    /// <summary>
    /// Writes all given entries to a single CSV file at an exact file path.
    /// </summary>
    /// <param name="entries">Entries to write; can be the full set or a per-site or per-user subset.</param>
    /// <param name="filePath">Destination file path.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="mergePermissions">When true, consolidates rows via PermissionConsolidator,
    /// with the locations of each row joined with "; ".</param>
    public async Task WriteSingleFileAsync(
        IReadOnlyList<UserAccessEntry> entries,
        string filePath,
        CancellationToken ct,
        bool mergePermissions = false)
    {
        var tr = TranslationSource.Instance;

        // Merged rows have no object or URL columns, since each row stands for one permission
        // across all its locations.
        if (mergePermissions)
        {
            // Merged path — consolidated rows with their locations
            var mergedEntries = PermissionConsolidator.Consolidate(entries);

            var sbMerged = new StringBuilder();
            sbMerged.AppendLine($"\"{tr["report.title.user_access_consolidated"]}\"");
            // This counts distinct logins among the consolidated rows, after merging, not among
            // the input entries.
            sbMerged.AppendLine($"\"{tr["report.stat.users_audited"]}\",\"{mergedEntries.Select(e => e.UserLogin).Distinct().Count()}\"");
            sbMerged.AppendLine($"\"{tr["report.stat.total_entries"]}\",\"{mergedEntries.Count}\"");
            sbMerged.AppendLine($"\"{tr["report.text.generated"]}\",\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");
            sbMerged.AppendLine();

            // This header has 10 columns, matching the 10 values appended for each merged row
            // below.
            sbMerged.AppendLine($"\"{tr["report.col.user"]}\",\"User Login\",\"{tr["report.col.permission_level"]}\",\"{tr["report.col.access_type"]}\",\"{tr["report.col.granted_through"]}\",\"TargetLabel\",\"TargetUrl\",\"SharingLinkType\",\"Locations\",\"Location Count\"");

            foreach (var entry in mergedEntries)
            {
                // Locations are listed by site title only, joined with "; ". Two locations with
                // the same title show the same name twice, while Location Count still counts both.
                var locationNames = string.Join("; ", entry.Locations.Select(l => l.SiteTitle));
                sbMerged.AppendLine(string.Join(",",
                    Csv(entry.UserDisplayName), Csv(entry.UserLogin),
                    Csv(entry.PermissionLevel), Csv(entry.AccessType.ToString()), Csv(entry.GrantedThrough),
                    Csv(entry.TargetLabel ?? string.Empty), Csv(entry.TargetUrl ?? string.Empty), Csv(entry.SharingLinkType ?? string.Empty),
                    Csv(locationNames),
                    Csv(entry.LocationCount.ToString())));
            }

            await ExportFileWriter.WriteCsvAsync(filePath, sbMerged.ToString(), ct);
            return;
        }

        // Default (flat) path
        var sb          = new StringBuilder();
        // The flat report adds User and User Login in front of the shared header, giving 12
        // columns. The row below must list its values in that same order.
        var totalHeader = "\"" + tr["report.col.user"] + "\",\"User Login\"," + BuildDataHeader();
        var distinctUsers = entries.Select(e => e.UserLogin).Distinct().ToList();

        sb.AppendLine($"\"{tr["report.title.user_access"]}\"");
        sb.AppendLine($"\"{tr["report.stat.users_audited"]}\",\"{distinctUsers.Count}\"");
        sb.AppendLine($"\"{tr["report.stat.total_accesses"]}\",\"{entries.Count}\"");
        sb.AppendLine($"\"{tr["report.text.generated"]}\",\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");
        sb.AppendLine();
        sb.AppendLine(totalHeader);

        foreach (var entry in entries)
        {
            sb.AppendLine(string.Join(",",
                Csv(entry.UserDisplayName), Csv(entry.UserLogin),
                Csv(entry.SiteTitle), Csv(entry.ObjectType), Csv(entry.ObjectTitle), Csv(entry.ObjectUrl),
                Csv(entry.PermissionLevel), Csv(entry.AccessType.ToString()), Csv(entry.GrantedThrough),
                Csv(entry.TargetLabel ?? string.Empty), Csv(entry.TargetUrl ?? string.Empty), Csv(entry.SharingLinkType ?? string.Empty)));
        }

        await ExportFileWriter.WriteCsvAsync(filePath, sb.ToString(), ct);
    }

    private static string Csv(string value) => CsvSanitizer.Escape(value);

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb      = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(invalid.Contains(c) ? '_' : c);
        return sb.ToString();
    }
}
