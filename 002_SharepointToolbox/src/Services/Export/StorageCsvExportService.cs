/*
 * Turns storage nodes into CSV text in three forms. The first has a node table only, with a kind
 * column. The second has a node table without the kind column, followed by a per-extension table
 * after a blank line. The third partitions the nodes by site and writes each part in the second
 * form. The Build methods return the text, while the Write methods fill a StringBuilder and hand
 * it to ExportFileWriter.WriteCsvChunksAsync. Text fields go through CsvSanitizer.EscapeMinimal,
 * and sizes are written in megabytes with invariant formatting, so the decimal point is always
 * ".".
 */
using System.Globalization;
using System.Text;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

public class StorageCsvExportService
{
    /// <summary>
    /// The capacity of 128 plus 110 per node is only a starting size; the builder grows past it if
    /// rows are longer.
    /// </summary>
    public string BuildCsv(IReadOnlyList<StorageNode> nodes)
    {
        var sb = new StringBuilder(128 + nodes.Count * 110);
        WriteCsv(sb, nodes);
        return sb.ToString();
    }

    /// <summary>
    /// Writes seven columns: a header line, then one line per node in input order.
    /// </summary>
    private static void WriteCsv(StringBuilder sb, IReadOnlyList<StorageNode> nodes)
    {
        var t = TranslationSource.Instance;
        string hLibrary    = t["report.col.library"];
        string hKind       = t["stor.col.kind"];
        string hSite       = t["report.col.site"];
        string hFiles      = t["report.stat.files"];
        string hTotalMb    = t["report.col.total_size_mb"];
        string hVersionMb  = t["report.col.version_size_mb"];
        string hLastMod    = t["report.col.last_modified"];
        sb.Append(hLibrary).Append(',')
          .Append(hKind).Append(',')
          .Append(hSite).Append(',')
          .Append(hFiles).Append(',')
          .Append(hTotalMb).Append(',')
          .Append(hVersionMb).Append(',')
          .AppendLine(hLastMod);

        // Cache kind labels per enum value.
        var kindLabels = BuildKindLabelCache();

        foreach (var node in nodes)
        {
            AppendCsvField(sb, node.Name).Append(',');
            // The lookup relies on the node's Kind having an int value between 0 and the largest
            // declared StorageNodeKind value, which is the size BuildKindLabelCache gives the
            // array.
            AppendCsvField(sb, kindLabels[(int)node.Kind]).Append(',');
            AppendCsvField(sb, node.SiteTitle).Append(',');
            sb.Append(node.TotalFileCount).Append(',');
            // Megabytes are computed as bytes / 1,048,576 with two decimals, e.g. 5,242,880 bytes
            // becomes "5.00".
            AppendMb(sb, node.TotalSizeBytes).Append(',');
            AppendMb(sb, node.VersionSizeBytes).Append(',');

            // With no LastModified the row ends right after the preceding comma, leaving the last
            // column empty but keeping the column count.
            if (node.LastModified.HasValue)
            {
                AppendCsvField(sb, node.LastModified.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            sb.AppendLine();
        }
    }

    /// <summary>
    /// Produces the same text as BuildCsv(nodes), but writes it to filePath instead of returning
    /// it.
    /// </summary>
    public async Task WriteAsync(IReadOnlyList<StorageNode> nodes, string filePath, CancellationToken ct)
    {
        var sb = new StringBuilder(128 + nodes.Count * 110);
        WriteCsv(sb, nodes);
        await ExportFileWriter.WriteCsvChunksAsync(filePath, sb, ct);
    }

    // ----------------------------------------------------------------- with file-type metrics

    public string BuildCsv(
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics)
    {
        // The capacity estimate also accounts for roughly 40 characters per file-type row.
        var sb = new StringBuilder(192 + nodes.Count * 100 + fileTypeMetrics.Count * 40);
        WriteCsv(sb, nodes, fileTypeMetrics);
        return sb.ToString();
    }

    /// <summary>
    /// Writes the same node rows as the seven-column writer but without the kind column, so this
    /// form has six columns.
    /// </summary>
    private static void WriteCsv(
        StringBuilder sb,
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics)
    {
        var t = TranslationSource.Instance;
        string hLibrary   = t["report.col.library"];
        string hSite      = t["report.col.site"];
        string hFiles     = t["report.stat.files"];
        string hTotalMb   = t["report.col.total_size_mb"];
        string hVersionMb = t["report.col.version_size_mb"];
        string hLastMod   = t["report.col.last_modified"];
        sb.Append(hLibrary).Append(',')
          .Append(hSite).Append(',')
          .Append(hFiles).Append(',')
          .Append(hTotalMb).Append(',')
          .Append(hVersionMb).Append(',')
          .AppendLine(hLastMod);

        foreach (var node in nodes)
        {
            AppendCsvField(sb, node.Name).Append(',');
            AppendCsvField(sb, node.SiteTitle).Append(',');
            sb.Append(node.TotalFileCount).Append(',');
            AppendMb(sb, node.TotalSizeBytes).Append(',');
            AppendMb(sb, node.VersionSizeBytes).Append(',');

            if (node.LastModified.HasValue)
            {
                AppendCsvField(sb, node.LastModified.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            sb.AppendLine();
        }

        // The file-type section, including its header, is emitted only when there is at least one
        // metric; otherwise the output ends after the node rows.
        if (fileTypeMetrics.Count > 0)
        {
            string hFileType = t["report.col.file_type"];
            string hSizeMb = t["report.col.size_mb"];
            string hFileCount = t["report.col.file_count"];
            string noExt = t["report.text.no_extension"];
            // Blank line separator between the two tables.
            sb.AppendLine();
            sb.Append(hFileType).Append(',').Append(hSizeMb).Append(',').AppendLine(hFileCount);
            foreach (var metric in fileTypeMetrics)
            {
                // An empty or null extension is shown under the localized "no extension" label
                // rather than as a blank field.
                var ext = string.IsNullOrEmpty(metric.Extension) ? noExt : metric.Extension;
                AppendCsvField(sb, ext).Append(',');
                AppendMb(sb, metric.TotalSizeBytes).Append(',');
                sb.Append(metric.FileCount).AppendLine();
            }
        }
    }

    /// <summary>
    /// Writes the six-column node table plus the file-type section to a single file.
    /// </summary>
    public async Task WriteAsync(
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics,
        string filePath,
        CancellationToken ct)
    {
        var sb = new StringBuilder(192 + nodes.Count * 100 + fileTypeMetrics.Count * 40);
        WriteCsv(sb, nodes, fileTypeMetrics);
        await ExportFileWriter.WriteCsvChunksAsync(filePath, sb, ct);
    }

    // --------------------------------------------- split-file

    public Task WriteAsync(
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics,
        string basePath,
        ReportSplitMode splitMode,
        CancellationToken ct) =>
        ReportSplitHelper.WritePartitionedAsync(
            nodes,
            basePath,
            splitMode,
            partitioner: PartitionBySite,
            writer: (part, path, c) => WriteAsync(part, fileTypeMetrics, path, c),
            ct);

    /// <summary>
    /// Site-mode partition. Rows are grouped by the label of their owning
    /// site, taken from each root row (indent level 0) and inherited by the
    /// rows that follow it, so libraries from different sites land in
    /// separate CSVs.
    /// </summary>
    internal static IEnumerable<(string Key, IReadOnlyList<StorageNode> Nodes)> PartitionBySite(
        IReadOnlyList<StorageNode> nodes)
    {
        // Build site label per row. The walk emits Root rows with
        // SiteTitle set; inherit through subsequent rows until the next
        // Root which resets the cursor.
        var groups = new Dictionary<string, List<StorageNode>>(StringComparer.OrdinalIgnoreCase);
        // Rows that appear before the first root row are collected under the empty-string key.
        var currentSite = string.Empty;
        foreach (var node in nodes)
        {
            // A root row with a blank SiteTitle gets its label from
            // ReportSplitHelper.DeriveSiteLabel using the row's Url.
            if (node.IndentLevel == 0)
            {
                currentSite = string.IsNullOrWhiteSpace(node.SiteTitle)
                    ? ReportSplitHelper.DeriveSiteLabel(node.Url)
                    : node.SiteTitle;
            }
            // The dictionary ignores case, so roots labelled "HR" and "hr" share one bucket;
            // within a bucket, rows stay in input order.
            if (!groups.TryGetValue(currentSite, out var bucket))
            {
                bucket = new List<StorageNode>();
                groups[currentSite] = bucket;
            }
            bucket.Add(node);
        }

        // The pairs are produced lazily from the dictionary, with each list exposed as
        // IReadOnlyList.
        return groups.Select(kv => (kv.Key, (IReadOnlyList<StorageNode>)kv.Value));
    }

    private static StringBuilder AppendMb(StringBuilder sb, long bytes) =>
        sb.Append((bytes / (1024.0 * 1024)).ToString("F2", CultureInfo.InvariantCulture));

    // Routed through CsvSanitizer.
    private static StringBuilder AppendCsvField(StringBuilder sb, string value) =>
        sb.Append(CsvSanitizer.EscapeMinimal(value));

    /// <summary>
    /// Sizes the array to the largest declared value plus one. If StorageNodeKind declared 0, 1, 2
    /// and 5, the array would have 6 slots, and slots 3 and 4 would hold "3" and "4" from the
    /// enum's ToString.
    /// </summary>
    private static string[] BuildKindLabelCache()
    {
        // Cover every declared enum value — sentinel-sized arrays keep
        // the lookup branch-free in the hot row-emit loop.
        var values = (StorageNodeKind[])Enum.GetValues(typeof(StorageNodeKind));
        int max = 0;
        foreach (var v in values) if ((int)v > max) max = (int)v;

        var labels = new string[max + 1];
        for (int i = 0; i < labels.Length; i++)
        {
            // Default to enum name; declared values are overwritten below.
            labels[i] = ((StorageNodeKind)i).ToString();
        }
        foreach (var v in values)
        {
            // Each declared value replaces its default with the translated label from KindLabel.
            labels[(int)v] = KindLabel(v);
        }
        return labels;
    }

    /// <summary>
    /// Six kinds map to translation keys; any other value falls back to its enum name.
    /// </summary>
    private static string KindLabel(StorageNodeKind kind)
    {
        var t = TranslationSource.Instance;
        return kind switch
        {
            StorageNodeKind.Library            => t["stor.kind.library"],
            StorageNodeKind.HiddenLibrary      => t["stor.kind.hidden"],
            StorageNodeKind.PreservationHold   => t["stor.kind.preservation"],
            StorageNodeKind.ListAttachments    => t["stor.kind.attachments"],
            StorageNodeKind.RecycleBin         => t["stor.kind.recyclebin"],
            StorageNodeKind.Subsite            => t["stor.kind.subsite"],
            _ => kind.ToString(),
        };
    }
}
