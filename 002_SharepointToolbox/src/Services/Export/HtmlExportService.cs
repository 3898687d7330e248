/*
 * Builds self-contained HTML permission reports from either raw or simplified permission entries
 * and writes them to disk. Each BuildHtml overload first computes summary statistics. It then
 * appends, in order, the head, branding header, title, stat cards, a filter input, the table and
 * the inline script, and closes the document. The simplified variant also adds risk summary cards
 * and groups its rows into sections that start collapsed, one per object. The WriteAsync overloads
 * either write one file, or, when splitting by site, write one tabbed file or one file per site
 * partition with its own path.
 */
using System.Text;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

public class HtmlExportService
{
    /// <summary>
    /// Renders a flat report with one seven-column row per entry. The pills helper is given 7,
    /// which matches that column count. It can return an extra row, which is placed directly after
    /// the entry's own row.
    /// </summary>
    public string BuildHtml(IReadOnlyList<PermissionEntry> entries, ReportBranding? branding = null,
        IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? groupMembers = null,
        bool hideSystemGroupRaw = false)
    {
        var T = TranslationSource.Instance;
        // Logins are split on semicolons, dropping empty pieces, and then trimmed in ComputeStats.
        // For example, "a;b" and "b; c" yield a, b, b, c, so there are 3 distinct users.
        // Permission levels are compared as whole strings, so "Read; Edit" and "Read" count as two
        // levels.
        var (totalEntries, distinctPermLevels, distinctUsers) = ComputeStats(
            entries.Count,
            entries.Select(e => e.PermissionLevels),
            entries.SelectMany(e => e.UserLogins.Split(';', StringSplitOptions.RemoveEmptyEntries)));

        var sb = new StringBuilder();
        // The flat report shows no risk badges, so the risk styles are left out of the head.
        PermissionHtmlFragments.AppendHead(sb, T["report.title.permissions"], includeRiskCss: false);
        sb.AppendLine("<body>");
        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));
        sb.AppendLine($"<h1>{T["report.title.permissions"]}</h1>");

        PermissionHtmlFragments.AppendStatsCards(sb, totalEntries, distinctPermLevels, distinctUsers);
        PermissionHtmlFragments.AppendFilterInput(sb);
        AppendTableOpen(sb);

        sb.AppendLine("<thead><tr>");
        sb.AppendLine($"  <th>{T["report.col.object"]}</th><th>{T["report.col.title"]}</th><th>{T["report.col.url"]}</th><th>{T["report.badge.unique"]}</th><th>{T["report.col.users_groups"]}</th><th>{T["report.col.permission_level"]}</th><th>{T["report.col.granted_through"]}</th>");
        sb.AppendLine("</tr></thead>");
        sb.AppendLine("<tbody>");

        // This counter is passed by ref into every BuildUserPillsCell call, so any change the
        // helper makes carries over to the following rows. It is not reset per row.
        var grpMemIdx = 0;
        foreach (var e in entries)
        {
            var typeClass = PermissionHtmlFragments.ObjectTypeCss(e.ObjectType);
            // The unique or inherited badge reflects this entry's own HasUniquePermissions flag.
            var badgeClass = e.HasUniquePermissions ? "badge unique" : "badge inherited";
            var badgeText = e.HasUniquePermissions ? T["report.badge.unique"] : T["report.badge.inherited"];
            var (usersHtml, pillsRow) = PermissionHtmlFragments.BuildUserPillsCell(
                e.UserLogins, e.Users, e.PrincipalType, groupMembers, e.Url, 7, ref grpMemIdx,
                e.TargetLabel, e.SharingLinkType, hideSystemGroupRaw);

            sb.AppendLine("<tr>");
            sb.AppendLine($"  <td><span class=\"{typeClass}\">{PermissionHtmlFragments.HtmlEncode(e.ObjectType)}</span></td>");
            sb.AppendLine($"  <td>{PermissionHtmlFragments.HtmlEncode(e.Title)}</td>");
            // The URL is HTML-encoded before it goes into the href attribute, so quotes in it
            // cannot end the attribute early.
            sb.AppendLine($"  <td><a href=\"{PermissionHtmlFragments.HtmlEncode(e.Url)}\" target=\"_blank\">{T["report.text.link"]}</a></td>");
            sb.AppendLine($"  <td><span class=\"{badgeClass}\">{badgeText}</span></td>");
            sb.AppendLine($"  <td>{usersHtml}</td>");
            sb.AppendLine($"  <td>{PermissionHtmlFragments.HtmlEncode(e.PermissionLevels)}</td>");
            sb.AppendLine($"  <td>{PermissionHtmlFragments.BuildGrantedThroughCell(e.GrantedThrough, e.TargetUrl, e.TargetLabel, e.SharingLinkType, hideSystemGroupRaw)}</td>");
            sb.AppendLine("</tr>");
            // An empty pillsRow means the helper produced no extra row for this entry, so nothing
            // is appended.
            if (pillsRow.Length > 0) sb.Append(pillsRow);
        }

        AppendTableClose(sb);
        PermissionHtmlFragments.AppendInlineJs(sb);
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    /// <summary>
    /// Renders the simplified report: risk cards built from the summary, then five-column rows
    /// grouped by object. Each group gets a header row followed by hidden member rows.
    /// </summary>
    public string BuildHtml(IReadOnlyList<SimplifiedPermissionEntry> entries, ReportBranding? branding = null,
        IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? groupMembers = null,
        bool hideSystemGroupRaw = false)
    {
        var T = TranslationSource.Instance;
        // The summary drives only the risk cards. The table rows below are still built from the
        // individual entries.
        var summary = Core.Models.PermissionSummaryBuilder.Build(entries);
        var (totalEntries, distinctPermLevels, distinctUsers) = ComputeStats(
            entries.Count,
            entries.Select(e => e.PermissionLevels),
            entries.SelectMany(e => e.UserLogins.Split(';', StringSplitOptions.RemoveEmptyEntries)));

        var sb = new StringBuilder();
        PermissionHtmlFragments.AppendHead(sb, T["report.title.permissions_simplified"], includeRiskCss: true);
        sb.AppendLine("<body>");
        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));
        sb.AppendLine($"<h1>{T["report.title.permissions_simplified"]}</h1>");

        PermissionHtmlFragments.AppendStatsCards(sb, totalEntries, distinctPermLevels, distinctUsers);

        // Risk summary cards
        sb.AppendLine("<div class=\"risk-cards\">");
        foreach (var item in summary)
        {
            // The same colour triple styles both the summary card and the per-row risk badge, so a
            // level looks the same in both places.
            var (bg, fg, border) = RiskLevelColors(item.RiskLevel);
            sb.AppendLine($"  <div class=\"risk-card\" style=\"background:{bg};color:{fg};border-color:{border}\">");
            sb.AppendLine($"    <div class=\"count\">{item.Count}</div>");
            sb.AppendLine($"    <div class=\"rlabel\">{PermissionHtmlFragments.HtmlEncode(item.Label)}</div>");
            sb.AppendLine($"    <div class=\"users\">{item.DistinctUsers} {T["report.text.users_parens"]}</div>");
            sb.AppendLine("  </div>");
        }
        sb.AppendLine("</div>");

        PermissionHtmlFragments.AppendFilterInput(sb);
        AppendTableOpen(sb);

        sb.AppendLine("<thead><tr>");
        sb.AppendLine($"  <th>{T["report.col.users_groups"]}</th><th>{T["report.col.permission_level"]}</th><th>{T["report.col.simplified"]}</th><th>{T["report.col.risk"]}</th><th>{T["report.col.granted_through"]}</th>");
        sb.AppendLine("</tr></thead>");
        sb.AppendLine("<tbody>");

        // Grouped by site/list
        var groupId = 0;
        var grpMemIdx = 0;
        // Entries are grouped on the (ObjectType, Title, Url) tuple. LINQ GroupBy keeps the order
        // in which each key first appears, so sections follow the input order.
        var groups = entries.GroupBy(e => (e.ObjectType, e.Title, e.Url)).ToList();
        foreach (var group in groups)
        {
            // Section ids run sec0, sec1 and so on in group order. The same id tags the header
            // row, its member rows and, through sectionId, any pills rows.
            var sid = $"sec{groupId++}";
            var first = group.First();
            var typeClass = PermissionHtmlFragments.ObjectTypeCss(group.Key.ObjectType);
            // The header badge comes from the first entry only. If entries sharing a key differ in
            // HasUniquePermissions, the header still shows the first entry's value.
            var headerBadgeClass = first.HasUniquePermissions ? "badge unique" : "badge inherited";
            var headerBadgeText = first.HasUniquePermissions ? T["report.badge.unique"] : T["report.badge.inherited"];
            var entryCount = group.Count();

            // Headers start with the collapsed class, and their member rows are emitted with
            // display:none, so every section is closed when the page opens.
            sb.AppendLine($"<tr class=\"section-header collapsed\" data-section=\"{sid}\">");
            // The colspan of 5 matches the five header columns, so the header cell spans the full
            // table width.
            sb.AppendLine($"  <td colspan=\"5\"><span class=\"chevron\">&#9660;</span><span class=\"{typeClass}\">{PermissionHtmlFragments.HtmlEncode(group.Key.ObjectType)}</span> <strong>{PermissionHtmlFragments.HtmlEncode(group.Key.Title)}</strong> <a href=\"{PermissionHtmlFragments.HtmlEncode(group.Key.Url)}\" target=\"_blank\">&#8599;</a> <span class=\"{headerBadgeClass}\">{headerBadgeText}</span><span class=\"entry-badge\">{entryCount} {T["report.text.entries_unit"]}</span></td>");
            sb.AppendLine("</tr>");

            foreach (var e in group)
            {
                var (riskBg, riskFg, riskBorder) = RiskLevelColors(e.RiskLevel);
                var (usersHtml, pillsRow) = PermissionHtmlFragments.BuildUserPillsCell(
                    e.UserLogins, e.Inner.Users, e.Inner.PrincipalType, groupMembers, e.Url, 5, ref grpMemIdx, e.TargetLabel,
                    e.SharingLinkType, hideSystemGroupRaw, sectionId: sid);

                // data-section-member carries the same sid as the header's data-section, which
                // ties each row to its section.
                sb.AppendLine($"<tr data-section-member=\"{sid}\" style=\"display:none\">");
                sb.AppendLine($"  <td>{usersHtml}</td>");
                sb.AppendLine($"  <td>{PermissionHtmlFragments.HtmlEncode(e.PermissionLevels)}</td>");
                sb.AppendLine($"  <td>{PermissionHtmlFragments.HtmlEncode(e.SimplifiedLabels)}</td>");
                // RiskLevel.ToString() shows the enum member's name, so this badge text is not
                // translated, unlike the column headers.
                sb.AppendLine($"  <td><span class=\"risk-badge\" style=\"background:{riskBg};color:{riskFg};border-color:{riskBorder}\">{PermissionHtmlFragments.HtmlEncode(e.RiskLevel.ToString())}</span></td>");
                sb.AppendLine($"  <td>{PermissionHtmlFragments.BuildGrantedThroughCell(e.GrantedThrough, e.TargetUrl, e.TargetLabel, e.SharingLinkType, hideSystemGroupRaw)}</td>");
                sb.AppendLine("</tr>");
                if (pillsRow.Length > 0) sb.Append(pillsRow);
            }
        }

        AppendTableClose(sb);
        PermissionHtmlFragments.AppendInlineJs(sb);
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    /// <summary>
    /// Renders the whole list into one HTML document and hands it to ExportFileWriter to write to
    /// filePath.
    /// </summary>
    public async Task WriteAsync(IReadOnlyList<PermissionEntry> entries, string filePath, CancellationToken ct,
        ReportBranding? branding = null, IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? groupMembers = null,
        bool hideSystemGroupRaw = false)
    {
        var html = BuildHtml(entries, branding, groupMembers, hideSystemGroupRaw);
        await ExportFileWriter.WriteHtmlAsync(filePath, html, ct);
    }

    public async Task WriteAsync(IReadOnlyList<SimplifiedPermissionEntry> entries, string filePath, CancellationToken ct,
        ReportBranding? branding = null, IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? groupMembers = null,
        bool hideSystemGroupRaw = false)
    {
        var html = BuildHtml(entries, branding, groupMembers, hideSystemGroupRaw);
        await ExportFileWriter.WriteHtmlAsync(filePath, html, ct);
    }

    /// <summary>
    /// Any split mode other than BySite falls back to a single file at basePath. BySite either
    /// combines the per-site documents into tabs or writes one file per site.
    /// </summary>
    public async Task WriteAsync(IReadOnlyList<PermissionEntry> entries, string basePath,
        ReportSplitMode splitMode, HtmlSplitLayout layout, CancellationToken ct, ReportBranding? branding = null,
        IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? groupMembers = null, bool hideSystemGroupRaw = false)
    {
        if (splitMode != ReportSplitMode.BySite)
        {
            await WriteAsync(entries, basePath, ct, branding, groupMembers, hideSystemGroupRaw);
            return;
        }

        // Each partition pairs a site label with that site's entries. The label becomes either the
        // tab name or the basis of the file name.
        var partitions = CsvExportService.PartitionBySite(entries).ToList();

        if (layout == HtmlSplitLayout.SingleTabbed)
        {
            // Each partition is rendered as a complete document by the single-list BuildHtml.
            // ReportSplitHelper then merges those documents into one tabbed page under the report
            // title.
            var partitionHtmls = partitions
                .Select(p => (Label: p.SiteLabel, Html: BuildHtml(p.Part, branding, groupMembers, hideSystemGroupRaw)))
                .ToList();
            var reportTitle = TranslationSource.Instance["report.title.permissions"];
            var tabbedHtml = ReportSplitHelper.BuildTabbedHtml(partitionHtmls, reportTitle);
            await ExportFileWriter.WriteHtmlAsync(basePath, tabbedHtml, ct);
            return;
        }

        // Labels that share a file name get numbered paths instead of overwriting each other.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (label, partition) in partitions)
        {
            // Cancellation is checked before each partition file. Stopping halfway leaves the
            // files already written in place.
            ct.ThrowIfCancellationRequested();
            // The set compares paths ignoring case, so labels that differ only in letter case are
            // also treated as clashing. Each chosen path is expected to be recorded in the set by
            // the helper.
            var partitionPath = ReportSplitHelper.BuildUniquePartitionPath(basePath, label, usedPaths);
            await WriteAsync(partition, partitionPath, ct, branding, groupMembers, hideSystemGroupRaw);
        }
    }

    /// <summary>
    /// This is the simplified counterpart of the split writer above. It follows the same flow but
    /// uses the simplified title and rendering.
    /// </summary>
    public async Task WriteAsync(IReadOnlyList<SimplifiedPermissionEntry> entries, string basePath,
        ReportSplitMode splitMode, HtmlSplitLayout layout, CancellationToken ct, ReportBranding? branding = null,
        IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? groupMembers = null, bool hideSystemGroupRaw = false)
    {
        // As in the raw overload, only BySite splits the output. Every other mode writes a single
        // file at basePath.
        if (splitMode != ReportSplitMode.BySite)
        {
            await WriteAsync(entries, basePath, ct, branding, groupMembers, hideSystemGroupRaw);
            return;
        }

        var partitions = CsvExportService.PartitionBySite(entries).ToList();

        if (layout == HtmlSplitLayout.SingleTabbed)
        {
            var partitionHtmls = partitions
                .Select(p => (Label: p.SiteLabel, Html: BuildHtml(p.Part, branding, groupMembers, hideSystemGroupRaw)))
                .ToList();
            var reportTitle = TranslationSource.Instance["report.title.permissions_simplified"];
            var tabbedHtml = ReportSplitHelper.BuildTabbedHtml(partitionHtmls, reportTitle);
            await ExportFileWriter.WriteHtmlAsync(basePath, tabbedHtml, ct);
            return;
        }

        // Labels that share a file name get numbered paths instead of overwriting each other.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (label, partition) in partitions)
        {
            // As above, cancellation is checked between partition files rather than partway
            // through one.
            ct.ThrowIfCancellationRequested();
            var partitionPath = ReportSplitHelper.BuildUniquePartitionPath(basePath, label, usedPaths);
            await WriteAsync(partition, partitionPath, ct, branding, groupMembers, hideSystemGroupRaw);
        }
    }

    /// <summary>
    /// Returns the entry count unchanged, together with the number of distinct permission-level
    /// strings and the number of distinct trimmed, non-empty logins. String comparison is ordinal
    /// and case-sensitive, so "Alice" and "alice" count separately.
    /// </summary>
    private static (int TotalEntries, int DistinctPermLevels, int DistinctUsers) ComputeStats(
        int totalEntries, IEnumerable<string> permissionLevels, IEnumerable<string> userLogins)
    {
        var distinctPermLevels = permissionLevels.Distinct().Count();
        // This second empty check catches pieces that were only whitespace: a piece such as " "
        // survives the split and becomes empty after trimming.
        var distinctUsers = userLogins.Select(u => u.Trim()).Where(u => u.Length > 0).Distinct().Count();
        return (totalEntries, distinctPermLevels, distinctUsers);
    }

    /// <summary>
    /// Opens the wrapper div and the table. AppendTableClose must be called later to close tbody,
    /// the table and the div.
    /// </summary>
    private static void AppendTableOpen(StringBuilder sb)
    {
        sb.AppendLine("<div class=\"table-wrap\">");
        sb.AppendLine("<table id=\"permTable\">");
    }

    private static void AppendTableClose(StringBuilder sb)
    {
        // The tbody opened by each BuildHtml is closed here, so the open and close calls must stay
        // paired around the rows.
        sb.AppendLine("</tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine("</div>");
    }

    /// <summary>
    /// Maps each risk level to a light background, a dark text colour and a border colour. Any
    /// level not listed falls back to the neutral grey triple.
    /// </summary>
    private static (string Bg, string Fg, string Border) RiskLevelColors(RiskLevel level) => level switch
    {
        RiskLevel.High => ("#FEE2E2", "#991B1B", "#FECACA"),
        RiskLevel.Medium => ("#FEF3C7", "#92400E", "#FDE68A"),
        RiskLevel.Low => ("#D1FAE5", "#065F46", "#A7F3D0"),
        RiskLevel.ReadOnly => ("#DBEAFE", "#1E40AF", "#BFDBFE"),
        _ => ("#F3F4F6", "#374151", "#E5E7EB"),
    };
}
