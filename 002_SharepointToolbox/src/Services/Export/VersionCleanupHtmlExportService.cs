/*
 * Turns a list of version-cleanup results into one self-contained HTML page and can save that page
 * to disk as UTF-8. BuildHtml first totals the results into three headline figures. It then emits
 * inline CSS, a branding header, a summary strip, a filter box and a table with one row per
 * result, and ends with a script that sorts and filters that table in the browser. Labels come
 * from TranslationSource lookups, result strings pass through H before insertion, and byte counts
 * are shown through FormatSize. WriteAsync builds the page and writes it to a file.
 */
using System.IO;
using System.Net;
using System.Text;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Generates an interactive HTML export for version cleanup results.
/// Provides a searchable, sortable table with branding header.
/// </summary>
public class VersionCleanupHtmlExportService
{
    /// <summary>
    /// Builds a complete HTML document string from the cleanup results.
    /// </summary>
    public string BuildHtml(IReadOnlyList<VersionCleanupResult> results, ReportBranding? branding = null)
    {
        var loc = TranslationSource.Instance;
        var sb = new StringBuilder();

        // FilesTouched counts only results with at least one deleted version, so rows with zero
        // deletions still appear in the table but not in that figure; deletions of 5, 0 and 2 give
        // totalDeleted 7 and filesTouched 2.
        long totalFreed = results.Sum(r => r.BytesFreed);
        int totalDeleted = results.Sum(r => r.VersionsDeleted);
        int filesTouched = results.Count(r => r.VersionsDeleted > 0);

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{loc["report.title.versions"]}</title>");
        sb.AppendLine(@"<style>
  body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 13px; margin: 20px; background: #f5f5f5; }
  h1 { color: #0078d4; }
  .summary { display: flex; gap: 24px; margin: 12px 0 16px 0; padding: 12px 16px;
             background: #e8f1fb; border-radius: 6px; }
  .summary .item { display: flex; flex-direction: column; }
  .summary .label { font-size: 11px; color: #555; text-transform: uppercase; letter-spacing: .5px; }
  .summary .value { font-size: 18px; font-weight: 600; color: #0078d4; }
  .toolbar { margin-bottom: 10px; display: flex; gap: 12px; align-items: center; }
  .toolbar label { font-weight: 600; }
  #filterInput { padding: 6px 10px; border: 1px solid #ccc; border-radius: 4px; width: 280px; font-size: 13px; }
  #resultCount { font-size: 12px; color: #666; }
  table { border-collapse: collapse; width: 100%; background: #fff; box-shadow: 0 1px 3px rgba(0,0,0,.15); }
  th { background: #0078d4; color: #fff; padding: 8px 12px; text-align: left; cursor: pointer;
       font-weight: 600; user-select: none; white-space: nowrap; }
  th:hover { background: #106ebe; }
  th.sorted-asc::after  { content: ' ▲'; font-size: 10px; }
  th.sorted-desc::after { content: ' ▼'; font-size: 10px; }
  td { padding: 6px 12px; border-bottom: 1px solid #e0e0e0; word-break: break-all; }
  tr:hover td { background: #f0f7ff; }
  tr.hidden { display: none; }
  tr.err td { background: #fff4f4; }
  .num { text-align: right; font-variant-numeric: tabular-nums; white-space: nowrap; }
  .err-cell { color: #b00020; }
  .generated { font-size: 11px; color: #888; margin-top: 12px; }
</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");

        // The branding markup goes before the heading, and a null branding is passed straight to
        // the helper.
        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));
        sb.AppendLine($"<h1>{loc["report.title.versions_short"]}</h1>");
        sb.AppendLine($@"<div class=""summary"">
  <div class=""item""><span class=""label"">{loc["versions.summary.files"]}</span><span class=""value"">{filesTouched:N0}</span></div>
  <div class=""item""><span class=""label"">{loc["versions.summary.deleted"]}</span><span class=""value"">{totalDeleted:N0}</span></div>
  <div class=""item""><span class=""label"">{loc["versions.summary.freed"]}</span><span class=""value"">{FormatSize(totalFreed)}</span></div>
</div>
<div class=""toolbar"">
  <label for=""filterInput"">{loc["report.filter.label"]}</label>
  <input id=""filterInput"" type=""text"" placeholder=""{loc["report.filter.placeholder_rows"]}"" oninput=""filterTable()"" />
  <span id=""resultCount""></span>
</div>");

        // The header order fixes the column indexes 0 to 8 used by sortTable, and the cells
        // written in the loop below must follow the same order.
        sb.AppendLine($@"<table id=""resultsTable"">
  <thead>
    <tr>
      <th onclick=""sortTable(0)"">{loc["report.col.site"]}</th>
      <th onclick=""sortTable(1)"">{loc["versions.col.library"]}</th>
      <th onclick=""sortTable(2)"">{loc["versions.col.file"]}</th>
      <th onclick=""sortTable(3)"">{loc["versions.col.path"]}</th>
      <th class=""num"" onclick=""sortTable(4)"">{loc["versions.col.before"]}</th>
      <th class=""num"" onclick=""sortTable(5)"">{loc["versions.col.deleted"]}</th>
      <th class=""num"" onclick=""sortTable(6)"">{loc["versions.col.remaining"]}</th>
      <th class=""num"" onclick=""sortTable(7)"">{loc["versions.col.freed"]}</th>
      <th onclick=""sortTable(8)"">{loc["versions.col.error"]}</th>
    </tr>
  </thead>
  <tbody>");

        foreach (var r in results)
        {
            // A non-empty Error gives the row the err class for its tinted background, and
            // filterTable keeps that class when it rewrites className.
            string rowClass = string.IsNullOrEmpty(r.Error) ? string.Empty : " class=\"err\"";
            string errCell = string.IsNullOrEmpty(r.Error) ? string.Empty : "<span class=\"err-cell\">" + H(r.Error) + "</span>";
            // Numeric cells carry the raw value in data-sort, so sorting uses exact numbers rather
            // than the display text; parseFloat would read "1,234" as 1, and "1.50 MB" as 1.5
            // whatever its unit.
            sb.AppendLine($@"  <tr{rowClass}>
    <td>{H(r.SiteUrl)}</td>
    <td>{H(r.Library)}</td>
    <td>{H(r.FileName)}</td>
    <td>{H(r.FileServerRelativeUrl)}</td>
    <td class=""num"" data-sort=""{r.VersionsBefore}"">{r.VersionsBefore:N0}</td>
    <td class=""num"" data-sort=""{r.VersionsDeleted}"">{r.VersionsDeleted:N0}</td>
    <td class=""num"" data-sort=""{r.VersionsRemaining}"">{r.VersionsRemaining:N0}</td>
    <td class=""num"" data-sort=""{r.BytesFreed}"">{FormatSize(r.BytesFreed)}</td>
    <td>{errCell}</td>
  </tr>");
        }

        sb.AppendLine("  </tbody>");
        sb.AppendLine("</table>");

        int total = results.Count;
        // The stamp uses local time, and total counts every row, including rows with errors.
        sb.AppendLine($"<p class=\"generated\">{loc["report.text.generated_colon"]} {DateTime.Now:yyyy-MM-dd HH:mm} — {total:N0} {loc["report.text.results_parens"]}</p>");

        // The script sits in an interpolated verbatim string, so its braces are doubled and
        // localized text is inserted into single-quoted JavaScript literals. The first click on a
        // column sorts it ascending and each later click toggles the direction. The sort takes
        // data-sort when present and the cell text otherwise, and it compares numerically only
        // when both values parse as numbers. Sorted rows are re-appended so the DOM takes the new
        // order. Filtering is a case-insensitive substring match over each row's text, and the
        // shown count appears only while the query is non-empty.
        sb.AppendLine($@"<script>
var sortDir = {{}};
function sortTable(col) {{
  var tbl = document.getElementById('resultsTable');
  var tbody = tbl.tBodies[0];
  var rows = Array.from(tbody.rows);
  var asc = sortDir[col] !== 'asc';
  sortDir[col] = asc ? 'asc' : 'desc';
  rows.sort(function(a, b) {{
    var av = a.cells[col].dataset.sort || a.cells[col].innerText;
    var bv = b.cells[col].dataset.sort || b.cells[col].innerText;
    var an = parseFloat(av), bn = parseFloat(bv);
    if (!isNaN(an) && !isNaN(bn)) return asc ? an - bn : bn - an;
    return asc ? av.localeCompare(bv) : bv.localeCompare(av);
  }});
  rows.forEach(function(r) {{ tbody.appendChild(r); }});
  var ths = tbl.tHead.rows[0].cells;
  for (var i = 0; i < ths.length; i++) {{
    ths[i].className = (i === col) ? (asc ? 'sorted-asc' : 'sorted-desc') : '';
  }}
}}
function filterTable() {{
  var q = document.getElementById('filterInput').value.toLowerCase();
  var rows = document.getElementById('resultsTable').tBodies[0].rows;
  var visible = 0;
  for (var i = 0; i < rows.length; i++) {{
    var match = rows[i].innerText.toLowerCase().indexOf(q) >= 0;
    rows[i].className = (rows[i].className.indexOf('err') >= 0 ? 'err ' : '') + (match ? '' : 'hidden');
    if (match) visible++;
  }}
  document.getElementById('resultCount').innerText = q ? (visible + ' {loc["report.text.of"]} {total:N0} {loc["report.text.shown"]}') : '';
}}
window.onload = function() {{
  document.getElementById('resultCount').innerText = '{total:N0} {loc["report.text.results_parens"]}';
}};
</script>
</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Writes the HTML report to the specified file path.
    /// </summary>
    public async Task WriteAsync(
        IReadOnlyList<VersionCleanupResult> results,
        string filePath,
        CancellationToken ct,
        ReportBranding? branding = null)
    {
        string html = BuildHtml(results, branding);
        // The whole page is built in memory before writing, and the token reaches only the file
        // write.
        await File.WriteAllTextAsync(filePath, html, Encoding.UTF8, ct);
    }

    // HTML-encodes a value for safe embedding in the report.
    private static string H(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Units step by 1024, and the first threshold the value reaches picks the unit; 1,572,864
    /// bytes gives "1.50 MB", while 1023 stays "1023 B" and so does any negative value.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F2} GB";
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F2} MB";
        if (bytes >= 1_024) return $"{bytes / 1_024.0:F2} KB";
        return $"{bytes} B";
    }
}
