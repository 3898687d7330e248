/*
 * Builds a self-contained HTML report of search results: a styled page with a filter box, a table
 * with one row per result, a footer with the generation time and result count, and inline
 * JavaScript that sorts and filters the table in the browser. WriteAsync calls BuildHtml and saves
 * the text as UTF-8. Every value taken from a result passes through H before it is embedded. Date
 * and size cells carry raw ticks or bytes in a data-sort attribute, so the client-side sort
 * compares numbers instead of the formatted text.
 */
using System.IO;
using System.Net;
using System.Text;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

public class SearchHtmlExportService
{
    /// <summary>
    /// Returns the whole document as one string; headings and labels are looked up from
    /// TranslationSource, and branding is handed to BrandingHtmlHelper unchanged.
    /// </summary>
    public string BuildHtml(IReadOnlyList<SearchResult> results, ReportBranding? branding = null)
    {
        var t = TranslationSource.Instance;

        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{t["report.title.search"]}</title>");
        sb.AppendLine(@"<style>
  body { font-family: 'Segoe UI', Arial, sans-serif; font-size: 13px; margin: 20px; background: #f5f5f5; }
  h1 { color: #0078d4; }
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
  .num { text-align: right; font-variant-numeric: tabular-nums; white-space: nowrap; }
  .generated { font-size: 11px; color: #888; margin-top: 12px; }
</style>
</head>
<body>");

        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));
        sb.AppendLine($"<h1>{t["report.title.search_short"]}</h1>");
        sb.AppendLine($@"<div class=""toolbar"">
  <label for=""filterInput"">{t["report.filter.label"]}</label>
  <input id=""filterInput"" type=""text"" placeholder=""{t["report.filter.placeholder_rows"]}"" oninput=""filterTable()"" />
  <span id=""resultCount""></span>
</div>");
        // The header order here must match the cell order written for each row, because
        // sortTable(n) reads cells[n] of every row.
        sb.AppendLine($@"<table id=""resultsTable"">
  <thead>
    <tr>
      <th onclick=""sortTable(0)"">{t["report.col.file_name"]}</th>
      <th onclick=""sortTable(1)"">{t["report.col.extension"]}</th>
      <th onclick=""sortTable(2)"">{t["report.col.path"]}</th>
      <th onclick=""sortTable(3)"">{t["report.col.created"]}</th>
      <th onclick=""sortTable(4)"">{t["report.col.created_by"]}</th>
      <th onclick=""sortTable(5)"">{t["report.col.modified"]}</th>
      <th onclick=""sortTable(6)"">{t["report.col.modified_by"]}</th>
      <th class=""num"" onclick=""sortTable(7)"">{t["report.col.size"]}</th>
    </tr>
  </thead>
  <tbody>");

        // Rows keep the input order; an empty list still yields a complete page with an empty
        // tbody and a count of 0.
        foreach (var r in results)
        {
            // Derive a friendly file name: prefer the last path segment; fall back to Title.
            string fileName = Path.GetFileName(r.Path);
            // GetFileName returns an empty string when the path ends in a separator (for example
            // ".../Shared Documents/") and null for a null path, so both cases fall back to the
            // Title.
            if (string.IsNullOrEmpty(fileName))
                fileName = r.Title;

            // A missing Created or LastModified value leaves both data-sort and the visible text
            // empty; otherwise data-sort holds Ticks and the cell shows yyyy-MM-dd.
            sb.AppendLine($@"  <tr>
    <td>{H(fileName)}</td>
    <td>{H(r.FileExtension)}</td>
    <td><a href=""{H(r.Path)}"" target=""_blank"">{H(r.Path)}</a></td>
    <td data-sort=""{r.Created?.Ticks}"">{(r.Created.HasValue ? r.Created.Value.ToString("yyyy-MM-dd") : string.Empty)}</td>
    <td>{H(r.Author)}</td>
    <td data-sort=""{r.LastModified?.Ticks}"">{(r.LastModified.HasValue ? r.LastModified.Value.ToString("yyyy-MM-dd") : string.Empty)}</td>
    <td>{H(r.ModifiedBy)}</td>
    <td class=""num"" data-sort=""{r.SizeBytes}"">{FormatSize(r.SizeBytes)}</td>
  </tr>");
        }

        sb.AppendLine("  </tbody>\n</table>");

        int total = results.Count;
        // The timestamp is local time, and N0 formats the count with the current culture's group
        // separator, e.g. 1234 becomes "1,234" under en-US.
        sb.AppendLine($@"<p class=""generated"">{t["report.text.generated_colon"]} {System.DateTime.Now:yyyy-MM-dd HH:mm} — {total:N0} {t["report.text.results_parens"]}</p>");

        // Braces are doubled because this is an interpolated string. sortTable flips a per-column
        // direction (first click ascending), uses data-sort when non-empty and otherwise
        // innerText, compares numerically only when both values parse, and re-appends rows in
        // sorted order. filterTable hides rows whose text lacks the case-insensitive query, and
        // clears the count text when the query is empty.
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
    rows[i].className = match ? '' : 'hidden';
    if (match) visible++;
  }}
  document.getElementById('resultCount').innerText = q ? (visible + ' {t["report.text.of"]} {total:N0} {t["report.text.shown"]}') : '';
}}
window.onload = function() {{
  document.getElementById('resultCount').innerText = '{total:N0} {t["report.text.results_parens"]}';
}};
</script>
</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// The full document is built in memory before anything is written to filePath.
    /// </summary>
    public async Task WriteAsync(IReadOnlyList<SearchResult> results, string filePath, CancellationToken ct, ReportBranding? branding = null)
    {
        var html = BuildHtml(results, branding);
        await File.WriteAllTextAsync(filePath, html, Encoding.UTF8, ct);
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so a missing field renders as an empty cell or
    /// attribute.
    /// </summary>
    private static string H(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Uses binary units with two decimals in the current culture: 1536 gives "1.50 KB", 1023 gives
    /// "1023 B", and negative values fall through to the plain "B" form.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const long GB = 1024L * 1024 * 1024;
        const long MB = 1024L * 1024;
        const long KB = 1024L;

        return bytes switch
        {
            >= GB => $"{(double)bytes / GB:F2} GB",
            >= MB => $"{(double)bytes / MB:F2} MB",
            >= KB => $"{(double)bytes / KB:F2} KB",
            _ => $"{bytes} B"
        };
    }
}
