/*
 * Turns duplicate-file groups into a localized CSV report and writes it either as one file or
 * split by site. BuildCsv builds the whole text in memory, and the three-argument WriteAsync hands
 * it to ExportFileWriter. The split overload passes PartitionBySite and that single-file writer to
 * ReportSplitHelper. PartitionBySite is internal static so the HTML exporter can reuse the same
 * site buckets.
 */
using System.IO;
using System.Linq;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

public class DuplicatesCsvExportService
{
    public async Task WriteAsync(
        IReadOnlyList<DuplicateGroup> groups,
        string filePath,
        CancellationToken ct)
    {
        string csv = BuildCsv(groups);
        await ExportFileWriter.WriteCsvAsync(filePath, csv, ct);
    }

    /// <summary>
    /// Writes split or single CSV output determined by <paramref name="splitMode"/>.
    /// </summary>
    public Task WriteAsync(
        IReadOnlyList<DuplicateGroup> groups,
        string basePath,
        ReportSplitMode splitMode,
        CancellationToken ct)
    {
        // The lambda binds to the three-argument overload, so each partition goes through the same
        // single-file path as an unsplit export.
        return ReportSplitHelper.WritePartitionedAsync(
            groups,
            basePath,
            splitMode,
            PartitionBySite,
            (part, path, c) => WriteAsync(part, path, c),
            ct);
    }

    /// <summary>
    /// Partitions duplicate groups into disjoint per-site buckets. A duplicate group can
    /// contain items from multiple sites; the partition key is the SiteUrl of the first item in the
    /// group.
    /// </summary>
    internal static IEnumerable<(string SiteLabel, IReadOnlyList<DuplicateGroup> Items)> PartitionBySite(
        IReadOnlyList<DuplicateGroup> groups)
    {
        return groups
            .GroupBy(g =>
            {
                // A group with no items gets a key of two empty strings, so all such groups share
                // one bucket. The key pairs URL with title, so one URL seen with two different
                // titles yields two buckets.
                var first = g.Items.FirstOrDefault();
                return (first?.SiteUrl ?? string.Empty, first?.SiteTitle ?? string.Empty);
            })
            .Select(g => (
                ReportSplitHelper.DeriveSiteLabel(g.Key.Item1, g.Key.Item2),
                (IReadOnlyList<DuplicateGroup>)g.ToList()));
    }

    public string BuildCsv(IReadOnlyList<DuplicateGroup> groups)
    {
        var lang = TranslationSource.Instance;
        var sb = new System.Text.StringBuilder();

        // The preamble has three rows: the title, the group count and the local generation time,
        // each quoted by hand. A blank line then separates it from the column header.
        sb.AppendLine($"\"{lang["report.title.duplicates_short"]}\"");
        sb.AppendLine($"\"{lang["report.text.duplicate_groups_found"]}\",\"{groups.Count}\"");
        sb.AppendLine($"\"{lang["report.text.generated"]}\",\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");

        sb.AppendLine();
        sb.AppendLine(string.Join(",",
            Csv(lang["report.col.number"]),
            Csv(lang["report.col.group"]),
            Csv(lang["report.text.copies"]),
            Csv(lang["report.col.site"]),
            Csv(lang["report.col.name"]),
            Csv(lang["report.col.library"]),
            Csv(lang["report.col.path"]),
            Csv(lang["report.col.size_bytes"]),
            Csv(lang["report.col.created"]),
            Csv(lang["report.col.modified"])));

        foreach (var group in groups)
        {
            // Numbering restarts at 1 for each group, and the copies column repeats the group's
            // item count on every row. For example, a group of three items gives rows 1, 2 and 3,
            // each with 3 copies. An empty group list still yields the preamble and header, with a
            // count of 0.
            var index = 0;
            foreach (var item in group.Items)
            {
                index++;
                // A null size or date becomes an empty cell rather than dropping the row, and
                // sizes stay as raw byte counts.
                sb.AppendLine(string.Join(",",
                    Csv(index.ToString()),
                    Csv(group.Name),
                    Csv(group.Items.Count.ToString()),
                    Csv(item.SiteTitle),
                    Csv(item.Name),
                    Csv(item.Library),
                    Csv(item.Path),
                    Csv((item.SizeBytes?.ToString()) ?? string.Empty),
                    Csv((item.Created?.ToString("yyyy-MM-dd")) ?? string.Empty),
                    Csv((item.Modified?.ToString("yyyy-MM-dd")) ?? string.Empty)));
            }
        }

        return sb.ToString();
    }

    private static string Csv(string value) => CsvSanitizer.Escape(value);
}
