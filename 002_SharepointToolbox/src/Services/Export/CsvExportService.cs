using System.Text;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

public class CsvExportService
{
    /// <summary>
    /// Builds the header row, resolving column names from TranslationSource at call time.
    /// Called at export time, not at construction time, so the active language is captured correctly.
    /// </summary>
    private static string BuildHeader()
    {
        var loc = TranslationSource.Instance;
        // Only the first three column names are localized; the rest are fixed English names, so
        // header order must match the row order in BuildCsv.
        return $"\"{loc["report.col.object"]}\",\"{loc["report.col.title"]}\",\"{loc["report.col.url"]}\",\"HasUniquePermissions\",\"Users\",\"UserLogins\",\"Type\",\"Permissions\",\"GrantedThrough\",\"TargetLabel\",\"TargetUrl\",\"SharingLinkType\"";
    }

    public string BuildCsv(IReadOnlyList<PermissionEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine(BuildHeader());

        // Group by (users, permission levels, granted through) and emit one row per group,
        // merging the distinct titles and URLs of the grouped entries in first-occurrence order.
        // The remaining columns are taken from the first entry of each group.
        var rows = entries
            .GroupBy(e => (e.Users, e.PermissionLevels, e.GrantedThrough))
            .Select(g => (
                ObjectType:      g.First().ObjectType,
                Title:           string.Join(" | ", g.Select(e => e.Title).Distinct()),
                Url:             string.Join(" | ", g.Select(e => e.Url).Distinct()),
                HasUnique:       g.First().HasUniquePermissions,
                Users:           g.Key.Users,
                UserLogins:      g.First().UserLogins,
                PrincipalType:   g.First().PrincipalType,
                Permissions:     g.Key.PermissionLevels,
                GrantedThrough:  g.Key.GrantedThrough,
                TargetLabel:     g.First().TargetLabel ?? string.Empty,
                TargetUrl:       g.First().TargetUrl ?? string.Empty,
                SharingLinkType: g.First().SharingLinkType ?? string.Empty));

        foreach (var r in rows)
            sb.AppendLine(string.Join(",",
                Csv(r.ObjectType),
                Csv(r.Title),
                Csv(r.Url),
                Csv(r.HasUnique.ToString()),
                Csv(r.Users),
                Csv(r.UserLogins),
                Csv(r.PrincipalType),
                Csv(r.Permissions),
                Csv(r.GrantedThrough),
                Csv(r.TargetLabel),
                Csv(r.TargetUrl),
                Csv(r.SharingLinkType)));

        return sb.ToString();
    }

    public async Task WriteAsync(IReadOnlyList<PermissionEntry> entries, string filePath, CancellationToken ct)
    {
        var csv = BuildCsv(entries);
        await ExportFileWriter.WriteCsvAsync(filePath, csv, ct);
    }

    /// <summary>
    /// Builds the simplified CSV header row. Same columns as <see cref="BuildHeader"/> plus
    /// "SimplifiedLabels" and "RiskLevel" between "Permissions" and "GrantedThrough".
    /// </summary>
    private static string BuildSimplifiedHeader()
    {
        var loc = TranslationSource.Instance;
        // Column count and order must match the rows built in the simplified BuildCsv.
        return $"\"{loc["report.col.object"]}\",\"{loc["report.col.title"]}\",\"{loc["report.col.url"]}\",\"HasUniquePermissions\",\"Users\",\"UserLogins\",\"Type\",\"Permissions\",\"SimplifiedLabels\",\"RiskLevel\",\"GrantedThrough\",\"TargetLabel\",\"TargetUrl\",\"SharingLinkType\"";
    }

    public string BuildCsv(IReadOnlyList<SimplifiedPermissionEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine(BuildSimplifiedHeader());

        // Same grouping as the raw CSV; SimplifiedLabels and RiskLevel are taken from the
        // first entry of each group.
        var rows = entries
            .GroupBy(e => (e.Users, e.PermissionLevels, e.GrantedThrough))
            .Select(g => (
                ObjectType:      g.First().ObjectType,
                Title:           string.Join(" | ", g.Select(e => e.Title).Distinct()),
                Url:             string.Join(" | ", g.Select(e => e.Url).Distinct()),
                HasUnique:       g.First().HasUniquePermissions,
                Users:           g.Key.Users,
                UserLogins:      g.First().UserLogins,
                PrincipalType:   g.First().PrincipalType,
                Permissions:     g.Key.PermissionLevels,
                SimplifiedLabels: g.First().SimplifiedLabels,
                RiskLevel:       g.First().RiskLevel.ToString(),
                GrantedThrough:  g.Key.GrantedThrough,
                TargetLabel:     g.First().TargetLabel ?? string.Empty,
                TargetUrl:       g.First().TargetUrl ?? string.Empty,
                SharingLinkType: g.First().SharingLinkType ?? string.Empty));

        foreach (var r in rows)
            sb.AppendLine(string.Join(",",
                Csv(r.ObjectType),
                Csv(r.Title),
                Csv(r.Url),
                Csv(r.HasUnique.ToString()),
                Csv(r.Users),
                Csv(r.UserLogins),
                Csv(r.PrincipalType),
                Csv(r.Permissions),
                Csv(r.SimplifiedLabels),
                Csv(r.RiskLevel),
                Csv(r.GrantedThrough),
                Csv(r.TargetLabel),
                Csv(r.TargetUrl),
                Csv(r.SharingLinkType)));

        return sb.ToString();
    }

    public async Task WriteAsync(
        IReadOnlyList<SimplifiedPermissionEntry> entries,
        string filePath,
        CancellationToken ct)
    {
        var csv = BuildCsv(entries);
        await ExportFileWriter.WriteCsvAsync(filePath, csv, ct);
    }

    /// <summary>
    /// Per-site split export for the raw Permissions report. Rows are partitioned by the
    /// site-collection URL derived from their URL and written through <c>WriteAsync</c>.
    /// </summary>
    public Task WriteAsync(
        IReadOnlyList<PermissionEntry> entries,
        string basePath,
        ReportSplitMode splitMode,
        CancellationToken ct)
        => ReportSplitHelper.WritePartitionedAsync(
            entries,
            basePath,
            splitMode,
            PartitionBySite,
            (part, path, c) => WriteAsync(part, path, c),
            ct);

    /// <summary>
    /// Per-site split export for the simplified Permissions report. Mirror of
    /// <see cref="WriteAsync(IReadOnlyList{PermissionEntry}, string, ReportSplitMode, CancellationToken)"/>.
    /// </summary>
    public Task WriteAsync(
        IReadOnlyList<SimplifiedPermissionEntry> entries,
        string basePath,
        ReportSplitMode splitMode,
        CancellationToken ct)
        => ReportSplitHelper.WritePartitionedAsync(
            entries,
            basePath,
            splitMode,
            PartitionBySite,
            (part, path, c) => WriteAsync(part, path, c),
            ct);

    /// <summary>
    /// Partitions raw permission entries by their derived site-collection URL so each
    /// output file contains only rows belonging to one site. Internal for testability.
    /// </summary>
    internal static IEnumerable<(string SiteLabel, IReadOnlyList<PermissionEntry> Part)> PartitionBySite(
        IReadOnlyList<PermissionEntry> entries)
        => entries
            .GroupBy(
                e => ReportSplitHelper.DeriveSiteCollectionUrl(e.Url),
                StringComparer.OrdinalIgnoreCase)
            .Select(g => (
                ReportSplitHelper.DeriveSiteLabel(g.Key),
                (IReadOnlyList<PermissionEntry>)g.ToList()));

    /// <summary>
    /// Same partitioning as the raw overload, kept separate because the entry types differ.
    /// </summary>
    internal static IEnumerable<(string SiteLabel, IReadOnlyList<SimplifiedPermissionEntry> Part)> PartitionBySite(
        IReadOnlyList<SimplifiedPermissionEntry> entries)
        => entries
            .GroupBy(
                e => ReportSplitHelper.DeriveSiteCollectionUrl(e.Url),
                StringComparer.OrdinalIgnoreCase)
            .Select(g => (
                ReportSplitHelper.DeriveSiteLabel(g.Key),
                (IReadOnlyList<SimplifiedPermissionEntry>)g.ToList()));

    /// <summary>
    /// Wraps a value for CSV. Embedded quotes are doubled (RFC 4180 §2.7) and formula-leading
    /// characters are neutralized.
    /// </summary>
    private static string Csv(string? value) => CsvSanitizer.Escape(value);
}
