/*
 * Turns a list of StorageNode entries into a self-contained HTML storage report, returned as a
 * string or written to disk. Each public overload sizes a StringBuilder and passes it to one of
 * two BuildHtmlCore variants. The second variant adds a file-type bar chart and a library count
 * card. Both sum the IndentLevel 0 nodes into stat cards and render each one through RenderNode,
 * which recurses through RenderChildNode into hidden nested tables that an inline toggle script
 * opens. The toggle counter and the kind-label caches are instance fields reset by every
 * BuildHtmlCore, so row rendering relies on that reset having run first.
 */
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Builds an interactive HTML report for storage metrics.
/// Top-level nodes (sites/drives) show expandable rows for root-level child libraries.
/// </summary>
public class StorageHtmlExportService
{
    /// <summary>
    /// Running counter for the "sf-N" row ids and toggle(N) calls. Both RenderNode and
    /// RenderChildNode increment it, and BuildHtmlCore resets it to 0, so the first expandable row
    /// in each report gets id 1.
    /// </summary>
    private int _togIdx;

    /// <summary>
    /// Storage-only report. The capacity is only a starting estimate of 3072 bytes plus 340 per
    /// node, and the builder grows past it if needed.
    /// </summary>
    public string BuildHtml(IReadOnlyList<StorageNode> nodes, ReportBranding? branding = null)
    {
        var sb = new StringBuilder(capacity: 3072 + nodes.Count * 340);
        BuildHtmlCore(sb, nodes, branding);
        return sb.ToString();
    }

    /// <summary>
    /// Writes the full document in order: head with CSS and script, branding header, stat cards,
    /// table. The label caches are rebuilt first because AppendRow indexes _kindLabelsHtml
    /// directly.
    /// </summary>
    private void BuildHtmlCore(StringBuilder sb, IReadOnlyList<StorageNode> nodes, ReportBranding? branding)
    {
        var t = TranslationSource.Instance;
        // Reset per report so ids start at 1 and stay unique within this document only.
        _togIdx = 0;
        _kindLabels = BuildKindLabelCache();
        _kindLabelsHtml = BuildHtmlEncodedCache(_kindLabels);

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{t["report.title.storage"]}</title>");
        // The toggle script flips a row between 'table-row' and 'none'. Nested rows are emitted
        // with display:none, so the first click shows them and the second hides them again.
        sb.AppendLine(@"<style>
  body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 13px; margin: 20px; background: #f5f5f5; }
  h1 { color: #0078d4; }
  table { border-collapse: collapse; width: 100%; background: #fff; box-shadow: 0 1px 3px rgba(0,0,0,.15); }
  th { background: #0078d4; color: #fff; padding: 8px 12px; text-align: left; font-weight: 600; }
  td { padding: 6px 12px; border-bottom: 1px solid #e0e0e0; vertical-align: top; }
  tr:hover { background: #f0f7ff; }
  .toggle-btn { background: none; border: 1px solid #0078d4; color: #0078d4; border-radius: 3px;
                cursor: pointer; font-size: 11px; padding: 1px 6px; margin-right: 6px; }
  .toggle-btn:hover { background: #e5f1fb; }
  .sf-tbl { width: 100%; border: none; box-shadow: none; margin: 0; }
  .sf-tbl td { background: #fafcff; font-size: 12px; }
  .num { text-align: right; font-variant-numeric: tabular-nums; }
  .generated { font-size: 11px; color: #888; margin-top: 12px; }
</style>
<script>
  function toggle(i) {
    var row = document.getElementById('sf-' + i);
    if (row) row.style.display = (row.style.display === 'none' || row.style.display === '') ? 'table-row' : 'none';
  }
</script>
</head>
<body>");

        // Placed before the h1 so any branding sits above the report title.
        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));
        sb.AppendLine($"<h1>{t["report.title.storage"]}</h1>");

        // Compute rollup totals (top-level nodes only)
        var topLevel = new List<StorageNode>(Math.Min(nodes.Count, 64));
        // The totals are long so that byte sums across many libraries cannot overflow int. The
        // file count is long for the same reason.
        long totalBytes = 0;
        long totalVersionBytes = 0;
        long totalFiles = 0;
        foreach (var n in nodes)
        {
            // Only nodes with IndentLevel 0 are summed and rendered as table roots. Deeper nodes
            // are not added here; they reach the table only through a root's Children.
            if (n.IndentLevel == 0)
            {
                topLevel.Add(n);
                totalBytes += n.TotalSizeBytes;
                totalVersionBytes += n.VersionSizeBytes;
                totalFiles += n.TotalFileCount;
            }
        }

        // Stat cards (inline styles)
        string cardStyle = "background:#fff;border-radius:8px;padding:14px 20px;min-width:160px;box-shadow:0 1px 4px rgba(0,0,0,.1)";
        string valueStyle = "font-size:1.8rem;font-weight:700;color:#0078d4";
        string labelStyle = "font-size:.8rem;color:#666";
        sb.AppendLine("<div style=\"display:flex;gap:16px;margin:16px 0;flex-wrap:wrap\">");
        // This variant uses inline styles because its CSS block has no .stat-card rules. The Mode
        // 2 variant uses classes instead.
        sb.AppendLine($"  <div style=\"{cardStyle}\"><div style=\"{valueStyle}\">{FormatSize(totalBytes)}</div><div style=\"{labelStyle}\">{t["report.stat.total_size"]}</div></div>");
        sb.AppendLine($"  <div style=\"{cardStyle}\"><div style=\"{valueStyle}\">{FormatSize(totalVersionBytes)}</div><div style=\"{labelStyle}\">{t["report.stat.version_size"]}</div></div>");
        // N0 groups thousands in the current culture with no decimals, for example 12345 becomes
        // 12,345.
        sb.AppendLine($"  <div style=\"{cardStyle}\"><div style=\"{valueStyle}\">{totalFiles:N0}</div><div style=\"{labelStyle}\">{t["report.stat.files"]}</div></div>");
        sb.AppendLine("</div>");

        sb.AppendLine($@"<table>
  <thead>
    <tr>
      <th>{t["report.col.library_folder"]}</th>
      <th>{t["stor.col.kind"]}</th>
      <th>{t["report.col.site"]}</th>
      <th class=""num"">{t["report.stat.files"]}</th>
      <th class=""num"">{t["report.stat.total_size"]}</th>
      <th class=""num"">{t["report.stat.version_size"]}</th>
      <th>{t["report.col.last_modified"]}</th>
    </tr>
  </thead>
  <tbody>");

        // Each root row is rendered with its whole subtree. Row order follows the order of nodes
        // in the input.
        foreach (var node in topLevel)
            RenderNode(sb, node);

        sb.AppendLine("  </tbody>");
        sb.AppendLine("</table>");
        // Uses local time, formatted to the minute.
        sb.AppendLine($"<p class=\"generated\">{t["report.text.generated_colon"]} {DateTime.Now:yyyy-MM-dd HH:mm}</p>");
        sb.AppendLine("</body></html>");
    }

    // -------------------------------------------------------------------------
    // Mode 2: Storage + File Types
    // -------------------------------------------------------------------------

    public string BuildHtml(
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics,
        ReportBranding? branding = null)
    {
        // Adds an estimate of 220 bytes per file-type metric on top of the node estimate, because
        // this variant also emits chart rows.
        var sb = new StringBuilder(capacity: 4096 + nodes.Count * 340 + fileTypeMetrics.Count * 220);
        BuildHtmlCore(sb, nodes, fileTypeMetrics, branding);
        return sb.ToString();
    }

    /// <summary>
    /// Same layout as the storage-only variant, plus h2, chart and class-based stat-card CSS, a
    /// library count card and a file-type chart placed before the table.
    /// </summary>
    private void BuildHtmlCore(
        StringBuilder sb,
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics,
        ReportBranding? branding)
    {
        var t = TranslationSource.Instance;
        // Without this reset, a second report built on the same instance would continue numbering
        // from the previous one.
        _togIdx = 0; // ensure toggle IDs are unique per report, not per instance lifetime
        _kindLabels = BuildKindLabelCache();
        _kindLabelsHtml = BuildHtmlEncodedCache(_kindLabels);

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{t["report.title.storage"]}</title>");
        sb.AppendLine(@"<style>
  body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 13px; margin: 20px; background: #f5f5f5; }
  h1 { color: #0078d4; }
  h2 { color: #333; margin-top: 24px; }
  table { border-collapse: collapse; width: 100%; background: #fff; box-shadow: 0 1px 3px rgba(0,0,0,.15); }
  th { background: #0078d4; color: #fff; padding: 8px 12px; text-align: left; font-weight: 600; }
  td { padding: 6px 12px; border-bottom: 1px solid #e0e0e0; vertical-align: top; }
  tr:hover { background: #f0f7ff; }
  .toggle-btn { background: none; border: 1px solid #0078d4; color: #0078d4; border-radius: 3px;
                cursor: pointer; font-size: 11px; padding: 1px 6px; margin-right: 6px; }
  .toggle-btn:hover { background: #e5f1fb; }
  .sf-tbl { width: 100%; border: none; box-shadow: none; margin: 0; }
  .sf-tbl td { background: #fafcff; font-size: 12px; }
  .num { text-align: right; font-variant-numeric: tabular-nums; }
  .generated { font-size: 11px; color: #888; margin-top: 12px; }
  .chart-section { margin: 20px 0; padding: 16px; background: #fff; border-radius: 8px; box-shadow: 0 1px 3px rgba(0,0,0,.15); }
  .bar-row { display: flex; align-items: center; margin: 4px 0; }
  .bar-label { width: 80px; font-size: 12px; font-weight: 600; text-align: right; padding-right: 10px; }
  .bar-track { flex: 1; background: #eee; border-radius: 4px; height: 22px; position: relative; }
  .bar-fill { height: 100%; border-radius: 4px; background: #0078d4; min-width: 2px; }
  .bar-value { font-size: 11px; color: #555; padding-left: 8px; white-space: nowrap; min-width: 140px; }
  .stats { display: flex; gap: 16px; margin: 16px 0; flex-wrap: wrap; }
  .stat-card { background: #fff; border-radius: 8px; padding: 14px 20px; min-width: 160px; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
  .stat-card .value { font-size: 1.8rem; font-weight: 700; color: #0078d4; }
  .stat-card .label { font-size: .8rem; color: #666; margin-top: 2px; }
</style>
<script>
  function toggle(i) {
    var row = document.getElementById('sf-' + i);
    if (row) row.style.display = (row.style.display === 'none' || row.style.display === '') ? 'table-row' : 'none';
  }
</script>
</head>
<body>");

        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));
        sb.AppendLine($"<h1>{t["report.title.storage"]}</h1>");

        // Compute rollup totals (top-level nodes only)
        var topLevel = new List<StorageNode>(Math.Min(nodes.Count, 64));
        long totalBytes = 0;
        long totalVersionBytes = 0;
        long totalFiles = 0;
        foreach (var n in nodes)
        {
            // Same root selection as the storage-only variant. topLevel.Count later feeds the
            // library count card.
            if (n.IndentLevel == 0)
            {
                topLevel.Add(n);
                totalBytes += n.TotalSizeBytes;
                totalVersionBytes += n.VersionSizeBytes;
                totalFiles += n.TotalFileCount;
            }
        }

        // Stat cards
        sb.AppendLine("<div class=\"stats\">");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{FormatSize(totalBytes)}</div><div class=\"label\">{t["report.stat.total_size"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{FormatSize(totalVersionBytes)}</div><div class=\"label\">{t["report.stat.version_size"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{totalFiles:N0}</div><div class=\"label\">{t["report.stat.files"]}</div></div>");
        // Counts IndentLevel 0 nodes only, regardless of their kind.
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{topLevel.Count}</div><div class=\"label\">{t["report.stat.libraries"]}</div></div>");
        sb.AppendLine("</div>");

        // File type bar chart (first 15 entries)
        if (fileTypeMetrics.Count > 0)
        {
            // The guard above ensures Max has a non-empty sequence. The chart size and count in
            // the heading cover all metrics, not just the 15 drawn.
            long maxSize = fileTypeMetrics.Max(m => m.TotalSizeBytes);
            long totalFileSize = fileTypeMetrics.Sum(m => m.TotalSizeBytes);
            int totalFileCount = fileTypeMetrics.Sum(m => m.FileCount);

            sb.AppendLine("<div class=\"chart-section\">");
            sb.AppendLine($"<h2>{t["report.section.storage_by_file_type"]} ({totalFileCount:N0} {t["report.text.files_unit"]}, {FormatSize(totalFileSize)})</h2>");

            // Ten colors cycle by index, so bars 11 to 15 reuse the first five colors.
            string[] colors = ["#0078d4", "#2b88d8", "#106ebe", "#005a9e", "#004578",
                               "#00bcf2", "#009e49", "#8cbd18", "#ffb900", "#d83b01"];
            int colorIdx = 0;
            foreach (var metric in fileTypeMetrics.Take(15))
            {
                // Bar widths are relative to the largest type, not to the total. For example, with
                // a max of 200 bytes, a 50-byte type gets a width of 25.0%. A zero max gives every
                // bar 0%, and the CSS min-width still shows a 2px sliver.
                double pct = maxSize > 0 ? metric.TotalSizeBytes * 100d / maxSize : 0;
                string barColor = colors[colorIdx % colors.Length];
                // An empty or null extension is shown under the translated no-extension label.
                string ext = string.IsNullOrEmpty(metric.Extension) ? t["report.text.no_ext"] : metric.Extension;
                sb.AppendLine($@"<div class=""bar-row"">
  <span class=""bar-label"">{HtmlEncode(ext)}</span>
  <div class=""bar-track""><div class=""bar-fill"" style=""width:{pct:F1}%;background:{barColor}""></div></div>
  <span class=""bar-value"">{FormatSize(metric.TotalSizeBytes)} &middot; {metric.FileCount:N0} {t["report.text.files_unit"]}</span>
</div>");
                colorIdx++;
            }

            sb.AppendLine("</div>");
        }

        // Library table, identical in columns and rendering to the storage-only variant.
        sb.AppendLine($"<h2>{t["report.section.library_details"]}</h2>");
        sb.AppendLine($@"<table>
  <thead>
    <tr>
      <th>{t["report.col.library_folder"]}</th>
      <th>{t["stor.col.kind"]}</th>
      <th>{t["report.col.site"]}</th>
      <th class=""num"">{t["report.stat.files"]}</th>
      <th class=""num"">{t["report.stat.total_size"]}</th>
      <th class=""num"">{t["report.stat.version_size"]}</th>
      <th>{t["report.col.last_modified"]}</th>
    </tr>
  </thead>
  <tbody>");

        foreach (var node in topLevel)
            RenderNode(sb, node);

        sb.AppendLine("  </tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine($"<p class=\"generated\">{t["report.text.generated_colon"]} {DateTime.Now:yyyy-MM-dd HH:mm}</p>");
        sb.AppendLine("</body></html>");
    }

    // -------------------------------------------------------------------------
    // File I/O (chunked)
    // -------------------------------------------------------------------------

    public async Task WriteAsync(IReadOnlyList<StorageNode> nodes, string filePath, CancellationToken ct, ReportBranding? branding = null)
    {
        // Builds the whole document in memory first, then passes the builder to ExportFileWriter
        // to write the file.
        var sb = new StringBuilder(capacity: 3072 + nodes.Count * 340);
        BuildHtmlCore(sb, nodes, branding);
        await ExportFileWriter.WriteHtmlChunksAsync(filePath, sb, ct);
    }

    public async Task WriteAsync(
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics,
        string filePath,
        CancellationToken ct,
        ReportBranding? branding = null)
    {
        // Same as the storage-only file write, but with the chart variant.
        var sb = new StringBuilder(capacity: 4096 + nodes.Count * 340 + fileTypeMetrics.Count * 220);
        BuildHtmlCore(sb, nodes, fileTypeMetrics, branding);
        await ExportFileWriter.WriteHtmlChunksAsync(filePath, sb, ct);
    }

    /// <summary>
    /// Split-aware file-writer overload for storage + file-type metrics.
    /// Partitions nodes by site; with <see cref="HtmlSplitLayout.SingleTabbed"/> all partitions
    /// go into one tabbed file at <paramref name="basePath"/>, otherwise each partition writes
    /// its own HTML file at a path derived from <paramref name="basePath"/>.
    /// Forwards <paramref name="fileTypeMetrics"/> and <paramref name="branding"/> to each
    /// partition write.
    /// </summary>
    public async Task WriteAsync(
        IReadOnlyList<StorageNode> nodes,
        IReadOnlyList<FileTypeMetric> fileTypeMetrics,
        string basePath,
        ReportSplitMode splitMode,
        HtmlSplitLayout layout,
        CancellationToken ct,
        ReportBranding? branding = null)
    {
        // Any mode other than BySite produces a single combined file at basePath.
        if (splitMode != ReportSplitMode.BySite)
        {
            await WriteAsync(nodes, fileTypeMetrics, basePath, ct, branding);
            return;
        }

        // Materialized with ToList because the partitions are enumerated once in either branch
        // below. Each partition is deconstructed as a site label and its nodes.
        var partitions = StorageCsvExportService.PartitionBySite(nodes).ToList();

        // In tabbed mode, each partition gets a complete report from BuildHtml, including its own
        // head, branding and counter reset. The file-type metrics passed in are repeated unchanged
        // in every tab.
        if (layout == HtmlSplitLayout.SingleTabbed)
        {
            // Build per-partition full-report fragments (head + stats + charts + table),
            // reuse the existing tabbed-shell helper for the outer document.
            var partitionsHtml = partitions
                .Select(p => (
                    p.Key,
                    Html: BuildHtml(p.Nodes, fileTypeMetrics, branding)))
                .ToList();
            // The tabbed shell uses the same localized title as the individual reports.
            string reportTitle = SharepointToolbox.Localization.TranslationSource.Instance["report.title.storage"];
            string tabbed = ReportSplitHelper.BuildTabbedHtml(partitionsHtml, reportTitle);
            // Writes the tabbed document in one call with UTF-8, unlike the chunked writer used by
            // the other paths.
            await File.WriteAllTextAsync(basePath, tabbed, Encoding.UTF8, ct);
            return;
        }

        // Labels that share a file name get numbered paths instead of overwriting each other.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each site goes to its own file. Case-insensitive tracking in usedPaths means two labels
        // that differ only by case still get distinct numbered paths.
        foreach (var (siteLabel, partitionNodes) in partitions)
        {
            // Checked before each partition, so cancellation stops the loop between files rather
            // than only inside a write.
            ct.ThrowIfCancellationRequested();
            var partitionPath = ReportSplitHelper.BuildUniquePartitionPath(basePath, siteLabel, usedPaths);
            await WriteAsync(partitionNodes, fileTypeMetrics, partitionPath, ct, branding);
        }
    }

    // -------------------------------------------------------------------------
    // Row rendering
    // -------------------------------------------------------------------------

    private void RenderNode(StringBuilder sb, StorageNode node)
    {
        // Only nodes with children use up a toggle id. Leaf rows keep id 0, which is never
        // emitted.
        bool hasChildren = node.Children.Count > 0;
        int toggleId = hasChildren ? ++_togIdx : 0;

        // Root rows with children show the button in place of indentation. Leaf roots get a margin
        // of IndentLevel times 16px, which is 0 for IndentLevel 0.
        string nameCell = hasChildren
            ? $"<button class=\"toggle-btn\" onclick=\"toggle({toggleId})\">&#9654;</button>{HtmlEncode(node.Name)}"
            : $"<span style=\"margin-left:{node.IndentLevel * 16}px\">{HtmlEncode(node.Name)}</span>";

        AppendRow(sb, node, nameCell);

        if (hasChildren)
        {
            // The hidden row spans all 7 columns and holds a nested table. Its id matches the
            // button's toggle(N) argument, which is how the script finds it.
            sb.AppendLine($@"<tr id=""sf-{toggleId}"" style=""display:none""><td colspan=""7"" style=""padding:0"">");
            sb.AppendLine("<table class=\"sf-tbl\"><tbody>");
            // Render all children recursively so nested folders get their own toggle buttons.
            foreach (var child in node.Children)
                RenderChildNode(sb, child);
            sb.AppendLine("</tbody></table>");
            sb.AppendLine("</td></tr>");
        }
    }

    /// <summary>
    /// Used for every level below the root. The button sits inside the indented span, so nested
    /// expandable folders stay aligned with their siblings.
    /// </summary>
    private void RenderChildNode(StringBuilder sb, StorageNode node)
    {
        bool hasChildren = node.Children.Count > 0;
        int toggleId = hasChildren ? ++_togIdx : 0;

        // Adds one extra step to the node's own level. For example, IndentLevel 1 becomes
        // margin-left:32px, which keeps children indented past the root's button.
        string indent = $"margin-left:{(node.IndentLevel + 1) * 16}px";
        string nameCell = hasChildren
            ? $"<span style=\"{indent}\"><button class=\"toggle-btn\" onclick=\"toggle({toggleId})\">&#9654;</button>{HtmlEncode(node.Name)}</span>"
            : $"<span style=\"{indent}\">{HtmlEncode(node.Name)}</span>";

        AppendRow(sb, node, nameCell);

        if (hasChildren)
        {
            // Same hidden-row pattern as RenderNode. Each nested level gets its own sf-N id from
            // the shared counter.
            sb.AppendLine($@"<tr id=""sf-{toggleId}"" style=""display:none""><td colspan=""7"" style=""padding:0"">");
            sb.AppendLine("<table class=\"sf-tbl\"><tbody>");
            foreach (var child in node.Children)
                RenderChildNode(sb, child);
            sb.AppendLine("</tbody></table>");
            sb.AppendLine("</td></tr>");
        }
    }

    /// <summary>
    /// Writes the seven cells shared by every row. The name cell arrives already built and encoded
    /// by the caller.
    /// </summary>
    private void AppendRow(StringBuilder sb, StorageNode node, string nameCell)
    {
        int kindIdx = (int)node.Kind;
        // The uint cast folds the negative check into the length check. For example, -1 becomes
        // 4294967295 and falls to the encoded enum name.
        string kindInner = (uint)kindIdx < (uint)_kindLabelsHtml.Length
            ? _kindLabelsHtml[kindIdx]
            : HtmlEncode(node.Kind.ToString());
        // A missing date leaves the cell empty. The date format is fixed and does not depend on
        // the current culture.
        string lastMod = node.LastModified.HasValue ? node.LastModified.Value.ToString("yyyy-MM-dd") : string.Empty;

        sb.AppendLine($@"  <tr>
    <td>{nameCell}</td>
    <td>{kindInner}</td>
    <td>{HtmlEncode(node.SiteTitle)}</td>
    <td class=""num"">{node.TotalFileCount:N0}</td>
    <td class=""num"">{FormatSize(node.TotalSizeBytes)}</td>
    <td class=""num"">{FormatSize(node.VersionSizeBytes)}</td>
    <td>{lastMod}</td>
  </tr>");
    }

    /// <summary>
    /// Binary units with two decimals, checked from largest down. For example, 1,572,864 bytes is
    /// 1.50 MB, and 1023 bytes stays "1023 B". Values under 1024, including negatives, print as raw
    /// bytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F2} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:F2} MB";
        if (bytes >= 1_024L) return $"{bytes / 1_024.0:F2} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// A null value becomes an empty string before encoding, so callers can pass nullable names and
    /// site titles.
    /// </summary>
    private static string HtmlEncode(string? value) =>
        WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>Single-node label lookup. Row rendering uses the
    /// <see cref="_kindLabels"/> cache built per report from
    /// <see cref="BuildKindLabelCache"/> instead of calling this per row.</summary>
    private static string KindLabel(StorageNodeKind kind)
    {
        // Kinds not listed fall back to the enum's own name, so a new enum member renders
        // untranslated rather than failing.
        var t = TranslationSource.Instance;
        return kind switch
        {
            StorageNodeKind.Library          => t["stor.kind.library"],
            StorageNodeKind.HiddenLibrary    => t["stor.kind.hidden"],
            StorageNodeKind.PreservationHold => t["stor.kind.preservation"],
            StorageNodeKind.ListAttachments  => t["stor.kind.attachments"],
            StorageNodeKind.RecycleBin       => t["stor.kind.recyclebin"],
            StorageNodeKind.Subsite          => t["stor.kind.subsite"],
            _                                => kind.ToString(),
        };
    }

    /// <summary>Builds a kind-index-sized label table (raw translated strings) so
    /// <see cref="AppendRow"/> can replace per-row enum->label translation with one
    /// array index.</summary>
    private static string[] BuildKindLabelCache()
    {
        // The array is sized by the largest ordinal, not by the member count, so direct (int)Kind
        // indexing lands in range for every defined non-negative member.
        var kinds = (StorageNodeKind[])Enum.GetValues(typeof(StorageNodeKind));
        int max = 0;
        foreach (var k in kinds)
        {
            int v = (int)k;
            if (v > max) max = v;
        }
        // For example, if members had values 0, 1 and 5, the array would have six slots.
        var cache = new string[max + 1];
        // Fall back to enum name for any unmapped ordinal; populate mapped kinds via translation.
        for (int i = 0; i < cache.Length; i++) cache[i] = ((StorageNodeKind)i).ToString();
        foreach (var k in kinds) cache[(int)k] = KindLabel(k);
        return cache;
    }

    /// <summary>Pre-encodes each cached label via <see cref="HtmlEncode"/> so the
    /// hot rendering path can drop a pre-encoded string straight into <c>&lt;td&gt;</c>
    /// without re-escaping per row.</summary>
    private static string[] BuildHtmlEncodedCache(string[] raw)
    {
        // Same length and index order as the raw array, so a kind's ordinal addresses both arrays
        // alike.
        var encoded = new string[raw.Length];
        for (int i = 0; i < raw.Length; i++) encoded[i] = HtmlEncode(raw[i]);
        return encoded;
    }

    // Per-report kind label caches.
    private string[] _kindLabels = System.Array.Empty<string>();
    /// <summary>
    /// Starts empty, so before any BuildHtmlCore the bounds check in AppendRow falls through to
    /// encoding the enum name.
    /// </summary>
    private string[] _kindLabelsHtml = System.Array.Empty<string>();
}
