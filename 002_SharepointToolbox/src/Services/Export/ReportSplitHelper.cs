using System.Text;
using System.Text.Json;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Shared helpers for the split-by-site export feature.
///
/// When <see cref="ReportSplitMode.BySite"/> is active:
/// - <see cref="WritePartitionedAsync{T}"/> splits items with a caller-supplied
///   partitioner and calls a caller-supplied writer delegate once per partition. The
///   delegate receives the partition's item list and the computed partition file path.
/// - <see cref="SanitizeFileName"/> + <see cref="BuildPartitionPath"/> derive safe
///   per-partition file names from site URL or title slugs.
/// - <see cref="BuildTabbedHtml"/> emits a single self-contained HTML page with
///   a tab bar and one inline iframe per partition (tabbed format).
/// </summary>
public static class ReportSplitHelper
{
    /// <summary>
    /// Replace characters that are illegal in Windows file names (and spaces) with
    /// underscores. Limits the result to 80 chars so the resulting partition filename
    /// stays well under the 260-char MAX_PATH budget.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        // Whitespace-only or all-separator input falls back to "part", so distinct such labels
        // collide on one file name.
        if (string.IsNullOrWhiteSpace(name)) return "part";
        char[] illegal = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
            sb.Append(illegal.Contains(ch) || ch == ' ' ? '_' : ch);
        // Trim leading/trailing underscores left over from separators at the ends.
        var result = sb.ToString().Trim('_');
        // Truncation runs after trimming, so an 80-char cut can leave a trailing underscore; two
        // long labels sharing the first 80 chars map to the same file name, which
        // BuildUniquePartitionPath numbers apart.
        if (result.Length > 80) result = result[..80];
        return result.Length == 0 ? "part" : result;
    }

    /// <summary>
    /// Build the per-partition file path: <c>{base-without-ext}_{sanitizedSlug}{ext}</c>.
    /// Example: <c>report.html</c> + slug <c>HR_Site</c> → <c>report_HR_Site.html</c>.
    /// </summary>
    public static string BuildPartitionPath(string basePath, string partitionLabel)
    {
        var dir = Path.GetDirectoryName(basePath);
        var nameNoExt = Path.GetFileNameWithoutExtension(basePath);
        var ext = Path.GetExtension(basePath);
        var slug = SanitizeFileName(partitionLabel);
        var fileName = nameNoExt + "_" + slug + ext;
        return string.IsNullOrEmpty(dir) ? fileName : Path.Combine(dir, fileName);
    }

    /// <summary>
    /// <see cref="BuildPartitionPath"/> for one partition of an export that writes several:
    /// a path already in <paramref name="usedPaths"/> gets a <c>_2</c>, <c>_3</c>, ... suffix
    /// before its extension, so partitions whose labels share a slug never overwrite each other.
    /// </summary>
    internal static string BuildUniquePartitionPath(string basePath, string partitionLabel, ISet<string> usedPaths)
    {
        var path = BuildPartitionPath(basePath, partitionLabel);
        var ext = Path.GetExtension(basePath);
        var unique = path;
        for (int n = 2; !usedPaths.Add(unique); n++)
            unique = $"{path[..^ext.Length]}_{n}{ext}";
        return unique;
    }

    /// <summary>
    /// Derive the site-collection URL from an arbitrary object URL: the
    /// (sites|teams)/{name} prefix when present, otherwise scheme + host (and port). Returns the
    /// input without trailing slashes when it is not an absolute URL.
    /// </summary>
    public static string DeriveSiteCollectionUrl(string objectUrl)
    {
        if (string.IsNullOrWhiteSpace(objectUrl)) return string.Empty;
        if (!Uri.TryCreate(objectUrl, UriKind.Absolute, out var uri))
            return objectUrl.TrimEnd('/');

        var baseUrl = uri.GetLeftPart(UriPartial.Authority);
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length >= 2 &&
            (segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase) ||
             segments[0].Equals("teams", StringComparison.OrdinalIgnoreCase)))
        {
            return $"{baseUrl}/{segments[0]}/{segments[1]}";
        }
        return baseUrl;
    }

    /// <summary>
    /// Pretty site label for partition naming. Prefers the per-row SiteTitle when
    /// populated; falls back to the site name after (sites|teams)/; falls back to
    /// host when the URL has no such segment (root site).
    /// </summary>
    public static string DeriveSiteLabel(string siteUrl, string? siteTitle = null)
    {
        // A non-blank title always wins, even if it differs between rows of the same site.
        if (!string.IsNullOrWhiteSpace(siteTitle)) return siteTitle!;
        if (string.IsNullOrWhiteSpace(siteUrl)) return "site";
        try
        {
            var uri = new Uri(siteUrl);
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2 &&
                (segments[0].Equals("sites", StringComparison.OrdinalIgnoreCase) ||
                 segments[0].Equals("teams", StringComparison.OrdinalIgnoreCase)))
            {
                return segments[1];
            }
            return uri.Host;
        }
        // Scope: URL parsing only — both exception types are programming/data-shape
        // failures, not infra failures. Anything else propagates to the caller.
        catch (Exception ex) when (ex is UriFormatException or ArgumentException)
        {
            return siteUrl;
        }
    }

    /// <summary>
    /// Split items with <paramref name="partitioner"/> and invoke
    /// <paramref name="writer"/> once per partition. Any <paramref name="splitMode"/>
    /// other than BySite short-circuits to a single writer call with the original
    /// path + full item list.
    /// </summary>
    public static async Task WritePartitionedAsync<T>(
        IReadOnlyList<T> items,
        string basePath,
        ReportSplitMode splitMode,
        Func<IReadOnlyList<T>, IEnumerable<(string Key, IReadOnlyList<T> Items)>> partitioner,
        Func<IReadOnlyList<T>, string, CancellationToken, Task> writer,
        CancellationToken ct)
    {
        if (splitMode != ReportSplitMode.BySite)
        {
            await writer(items, basePath, ct);
            return;
        }

        // Partition keys become file names; keys that sanitize to the same slug get numbered
        // paths instead of overwriting each other. File names compare case-insensitively, as on Windows.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var partition in partitioner(items))
        {
            // Cancellation is checked between partitions only; a partition already being written
            // relies on the writer honouring ct.
            ct.ThrowIfCancellationRequested();
            var partitionPath = BuildUniquePartitionPath(basePath, partition.Key, usedPaths);
            await writer(partition.Items, partitionPath, ct);
        }
    }

    /// <summary>
    /// Build a self-contained tabbed HTML page that wraps each partition's HTML
    /// inside an iframe srcdoc (tabbed format). Emits no external assets; the
    /// file remains fully offline-capable.
    ///
    /// Tab order follows partition order. First tab is active on load; each tab
    /// calls showTab with its index.
    /// </summary>
    public static string BuildTabbedHtml(
        IReadOnlyList<(string Label, string InnerHtml)> parts,
        string title)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{System.Net.WebUtility.HtmlEncode(title)}</title>");
        sb.AppendLine(@"<style>
  html, body { margin: 0; padding: 0; height: 100%; font-family: 'Segoe UI', Arial, sans-serif; background: #1a1a2e; }
  .tabbar { display: flex; flex-wrap: wrap; gap: 4px; background: #1a1a2e; padding: 8px; position: sticky; top: 0; z-index: 10; }
  .tab { padding: 6px 12px; background: #2d2d4e; color: #fff; cursor: pointer; border-radius: 4px;
         font-size: 13px; user-select: none; white-space: nowrap; }
  .tab:hover { background: #3d3d6e; }
  .tab.active { background: #0078d4; }
  .frame-host { background: #f5f5f5; }
  iframe { width: 100%; height: calc(100vh - 52px); border: 0; display: none; background: #f5f5f5; }
  iframe.active { display: block; }
</style>
</head>
<body>");

        sb.Append("<div class=\"tabbar\">");
        for (int i = 0; i < parts.Count; i++)
        {
            var cls = i == 0 ? "tab active" : "tab";
            sb.Append($"<div class=\"{cls}\" onclick=\"showTab({i})\">{System.Net.WebUtility.HtmlEncode(parts[i].Label)}</div>");
        }
        sb.AppendLine("</div>");

        // Frames and tabs are built from the same list in the same order, so showTab can pair them
        // by index.
        for (int i = 0; i < parts.Count; i++)
        {
            var cls = i == 0 ? "active" : string.Empty;
            // srcdoc attribute escaping: quote and ampersand only, so the embedded
            // document cannot break out of its attribute value.
            var escaped = EscapeForSrcdoc(parts[i].InnerHtml);
            sb.AppendLine($"<iframe class=\"{cls}\" srcdoc=\"{escaped}\"></iframe>");
        }

        sb.AppendLine(@"<script>
  function showTab(i) {
    var frames = document.querySelectorAll('iframe');
    var tabs = document.querySelectorAll('.tab');
    for (var j = 0; j < frames.length; j++) {
      frames[j].classList.toggle('active', i === j);
      tabs[j].classList.toggle('active', i === j);
    }
  }
</script>
</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Only &amp; and " are escaped: the srcdoc attribute is double-quoted, and the browser decodes
    /// these entities back before parsing the inner document, so inner markup and entities survive
    /// unchanged.
    /// </summary>
    private static string EscapeForSrcdoc(string html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        return html
            .Replace("&", "&amp;")
            .Replace("\"", "&quot;");
    }
}
