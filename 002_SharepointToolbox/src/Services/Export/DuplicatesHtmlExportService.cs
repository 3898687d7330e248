/*
 * Renders duplicate-file groups as a self-contained, localized HTML page with one collapsible card
 * per group. It writes the page as one file, as one file per site, or as a single tabbed file.
 * BuildHtml emits inline CSS and a small script, then for each group a header whose click toggles
 * the collapsed class on the matching body. The split overload reuses the CSV exporter's
 * PartitionBySite buckets, so both formats split sites the same way. Each bucket is rendered on
 * its own by BuildHtml.
 */
using System.IO;
using System.Linq;
using System.Text;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

public class DuplicatesHtmlExportService
{
    public string BuildHtml(IReadOnlyList<DuplicateGroup> groups, ReportBranding? branding = null)
    {
        var lang = TranslationSource.Instance;
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{lang["report.title.duplicates"]}</title>");
        sb.AppendLine(@"<style>
  body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 13px; margin: 20px; background: #f5f5f5; }
  h1 { color: #0078d4; }
  .summary { margin-bottom: 16px; font-size: 12px; color: #444; }
  .group-card { background: #fff; border: 1px solid #ddd; border-radius: 6px;
                margin-bottom: 12px; box-shadow: 0 1px 3px rgba(0,0,0,.1); overflow: hidden; }
  .group-header { background: #0078d4; color: #fff; padding: 8px 14px;
                  display: flex; align-items: center; justify-content: space-between;
                  cursor: pointer; user-select: none; }
  .group-header:hover { background: #106ebe; }
  .group-name { font-weight: 600; font-size: 14px; }
  .badge { display: inline-block; padding: 2px 8px; border-radius: 10px;
           font-size: 11px; font-weight: 700; }
  .badge-dup  { background: #e53935; color: #fff; }
  .group-body { padding: 0; }
  table { width: 100%; border-collapse: collapse; }
  th { background: #f0f7ff; color: #333; padding: 6px 12px; text-align: left;
       font-weight: 600; border-bottom: 1px solid #ddd; font-size: 12px; }
  td { padding: 5px 12px; border-bottom: 1px solid #eee; font-size: 12px; word-break: break-all; }
  tr:last-child td { border-bottom: none; }
  .collapsed { display: none; }
  .generated { font-size: 11px; color: #888; margin-top: 16px; }
</style>
<script>
  function toggleGroup(id) {
    var body = document.getElementById('gb-' + id);
    if (body) body.classList.toggle('collapsed');
  }
</script>
</head>
<body>");
        // Branding markup is appended right after the opening body tag and before the page
        // heading; the branding argument is passed on as given, including null.
        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));

        sb.AppendLine($"<h1>{lang["report.title.duplicates_short"]}</h1>");
        sb.AppendLine($"<p class=\"summary\">{groups.Count:N0} {lang["report.text.duplicate_groups_found"]}</p>");

        // The loop index gi becomes both the element id suffix (gb-0, gb-1, ...) and the argument
        // to toggleGroup, which keeps ids unique within one page. Each page built for a site
        // bucket starts again at 0.
        for (int gi = 0; gi < groups.Count; gi++)
        {
            var group = groups[gi];
            var items = group.Items;
            var badgeClass = "badge-dup";

            sb.AppendLine($@"<div class=""group-card"">
  <div class=""group-header"" onclick=""toggleGroup({gi})"">
    <span class=""group-name"">{H(group.Name)}</span>
    <span class=""badge {badgeClass}"">{items.Count} {lang["report.text.copies"]}</span>
  </div>
  <div class=""group-body"" id=""gb-{gi}"">
    <table>
      <thead>
        <tr>
          <th>{lang["report.col.number"]}</th>
          <th>{lang["report.col.name"]}</th>
          <th>{lang["report.col.library"]}</th>
          <th>{lang["report.col.path"]}</th>
          <th>{lang["report.col.size"]}</th>
          <th>{lang["report.col.created"]}</th>
          <th>{lang["report.col.modified"]}</th>
        </tr>
      </thead>
      <tbody>");

            for (int ii = 0; ii < items.Count; ii++)
            {
                var item = items[ii];
                // A null size or date leaves its cell empty. Unlike the CSV, which keeps raw
                // bytes, sizes here are shown scaled by FormatSize.
                var sizeStr = item.SizeBytes.HasValue ? FormatSize(item.SizeBytes.Value) : string.Empty;
                var createdStr = item.Created?.ToString("yyyy-MM-dd") ?? string.Empty;
                var modifiedStr = item.Modified?.ToString("yyyy-MM-dd") ?? string.Empty;

                // Row numbers are one-based within each group, and the path is HTML-encoded both
                // as link target and as link text.
                sb.AppendLine($@"      <tr>
        <td>{ii + 1}</td>
        <td>{H(item.Name)}</td>
        <td>{H(item.Library)}</td>
        <td><a href=""{H(item.Path)}"" target=""_blank"">{H(item.Path)}</a></td>
        <td>{sizeStr}</td>
        <td>{createdStr}</td>
        <td>{modifiedStr}</td>
      </tr>");
            }

            sb.AppendLine(@"      </tbody>
    </table>
  </div>
</div>");
        }

        // The footer shows local time, to the minute, taken when the page finishes building.
        sb.AppendLine($"<p class=\"generated\">{lang["report.text.generated_colon"]} {DateTime.Now:yyyy-MM-dd HH:mm}</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    public async Task WriteAsync(
        IReadOnlyList<DuplicateGroup> groups,
        string filePath,
        CancellationToken ct,
        ReportBranding? branding = null)
    {
        var html = BuildHtml(groups, branding);
        await File.WriteAllTextAsync(filePath, html, System.Text.Encoding.UTF8, ct);
    }

    /// <summary>
    /// Writes split or single HTML output determined by <paramref name="splitMode"/>+<paramref name="layout"/>.
    /// </summary>
    public async Task WriteAsync(
        IReadOnlyList<DuplicateGroup> groups,
        string basePath,
        ReportSplitMode splitMode,
        HtmlSplitLayout layout,
        CancellationToken ct,
        ReportBranding? branding = null)
    {
        // Any mode other than BySite writes the full list to basePath as one page, whatever the
        // layout.
        if (splitMode != ReportSplitMode.BySite)
        {
            await WriteAsync(groups, basePath, ct, branding);
            return;
        }

        var groupings = DuplicatesCsvExportService.PartitionBySite(groups).ToList();
        // In tabbed mode every bucket is rendered as a complete page. ReportSplitHelper then
        // combines the labeled pages into a single file at basePath.
        if (layout == HtmlSplitLayout.SingleTabbed)
        {
            var labeled = groupings
                .Select(p => (p.SiteLabel, BuildHtml(p.Items, branding)))
                .ToList();
            string title = TranslationSource.Instance["report.title.duplicates_short"];
            string tabbed = ReportSplitHelper.BuildTabbedHtml(labeled, title);
            await File.WriteAllTextAsync(basePath, tabbed, System.Text.Encoding.UTF8, ct);
            return;
        }

        // Labels that share a file name get numbered paths instead of overwriting each other.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Cancellation is checked before each site file, so a cancel leaves any files already
        // written in place.
        foreach (var (siteLabel, items) in groupings)
        {
            ct.ThrowIfCancellationRequested();
            string path = ReportSplitHelper.BuildUniquePartitionPath(basePath, siteLabel, usedPaths);
            await WriteAsync(items, path, ct, branding);
        }
    }

    /// <summary>
    /// Null becomes an empty string before encoding. This is used for group names, item fields and
    /// link targets.
    /// </summary>
    private static string H(string value) =>
        System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Uses binary units with two decimals, formatted in the current culture. For example, 1536
    /// gives 1.50 KB and 1048576 gives 1.00 MB, while anything under 1024 stays whole bytes, such
    /// as 1023 B.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1_073_741_824L) return $"{bytes / 1_073_741_824.0:F2} GB";
        if (bytes >= 1_048_576L) return $"{bytes / 1_048_576.0:F2} MB";
        if (bytes >= 1_024L) return $"{bytes / 1024.0:F2} KB";
        return $"{bytes} B";
    }
}
