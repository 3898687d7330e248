using System.Text;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Minimal safe extraction of HTML building fragments shared between
/// <see cref="HtmlExportService"/> (per-site permissions) and
/// <c>AllSitesReportHtmlExportService</c> (tenant-wide permissions). The two reports
/// share the same base CSS, stat-card layout, filter input, and inline JS shape, so
/// any change to filter behaviour, group expansion, or sticky-header CSS should hit
/// both reports together.
///
/// Scope deliberately limited: this type is a static helper class — no state, no
/// DI. Callers still own their own row-building loops (they differ in schema:
/// AllSitesReport adds Site URL + Template + E5 License columns).
/// </summary>
internal static class PermissionHtmlFragments
{
    /// <summary>
    /// Common document head: doctype/html/head/meta/title/style. Callers append the
    /// surrounding <c>&lt;body&gt;</c> content themselves because they need to
    /// inject extra body prefix content.
    /// </summary>
    /// <param name="sb">StringBuilder to append to.</param>
    /// <param name="title">Title text already HtmlEncoded by the caller.</param>
    /// <param name="includeRiskCss">True for HtmlExportService (adds the .risk-cards CSS block).</param>
    internal static void AppendHead(StringBuilder sb, string title, bool includeRiskCss)
    {
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{title}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(BaseCss);
        if (includeRiskCss)
        {
            sb.AppendLine(RiskCardsCss);
        }
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
    }

    internal const string BaseCss = @"
* { box-sizing: border-box; margin: 0; padding: 0; }
body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; background: #f5f5f5; color: #333; }
h1 { padding: 20px 24px 10px; font-size: 1.5rem; color: #1a1a2e; }
.stats { display: flex; gap: 16px; padding: 0 24px 16px; flex-wrap: wrap; }
.stat-card { background: #fff; border-radius: 8px; padding: 14px 20px; min-width: 160px; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
.stat-card .value { font-size: 2rem; font-weight: 700; color: #1a1a2e; }
.stat-card .label { font-size: .8rem; color: #666; margin-top: 2px; }
.filter-wrap { padding: 0 24px 12px; }
#filter { width: 320px; padding: 8px 12px; border: 1px solid #ccc; border-radius: 6px; font-size: .95rem; }
.table-wrap { overflow-x: auto; padding: 0 24px 32px; }
table { width: 100%; border-collapse: collapse; background: #fff; border-radius: 8px; overflow: hidden; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
th { background: #1a1a2e; color: #fff; padding: 10px 14px; text-align: left; font-size: .85rem; white-space: nowrap; }
td { padding: 9px 14px; border-bottom: 1px solid #eee; vertical-align: top; font-size: .875rem; }
tr:last-child td { border-bottom: none; }
tr:hover td { background: #fafafa; }
.badge { display: inline-block; padding: 2px 8px; border-radius: 4px; font-size: .75rem; font-weight: 600; white-space: nowrap; }
.badge.site-coll { background: #dbeafe; color: #1e40af; }
.badge.site      { background: #dcfce7; color: #166534; }
.badge.list      { background: #fef9c3; color: #854d0e; }
.badge.folder    { background: #f3f4f6; color: #374151; }
.badge.unique    { background: #dcfce7; color: #166534; }
.badge.inherited { background: #f3f4f6; color: #374151; }
.user-pill { display: inline-block; background: #e0e7ff; color: #3730a3; border-radius: 12px; padding: 2px 10px; font-size: .75rem; margin: 2px 3px 2px 0; white-space: nowrap; }
.user-pill.external-user { background: #fff7ed; color: #9a3412; border: 1px solid #fed7aa; }
.group-expandable { cursor: pointer; }
.group-expandable:hover { opacity: 0.8; }
a { color: #2563eb; text-decoration: none; }
a:hover { text-decoration: underline; }
";

    internal const string RiskCardsCss = @"
.risk-cards { display: flex; gap: 12px; padding: 0 24px 16px; flex-wrap: wrap; }
.risk-card { border-radius: 8px; padding: 12px 18px; min-width: 140px; border: 1px solid; }
.risk-card .count { font-size: 1.5rem; font-weight: 700; }
.risk-card .rlabel { font-size: .8rem; margin-top: 2px; }
.risk-card .users { font-size: .7rem; margin-top: 2px; opacity: 0.8; }
.risk-badge { display: inline-block; padding: 2px 8px; border-radius: 4px; font-size: .75rem; font-weight: 600; border: 1px solid; }
.section-header td { background: #edf2f7; font-weight: 600; cursor: pointer; padding: 8px 14px; border-bottom: 2px solid #cbd5e0; user-select: none; }
.section-header:hover td { background: #e2e8f0; }
.section-header .chevron { margin-right: 8px; display: inline-block; transition: transform 0.15s; }
.section-header.collapsed .chevron { transform: rotate(-90deg); }
.entry-badge { display: inline-block; background: #e2e8f0; color: #4a5568; border-radius: 10px; padding: 1px 8px; font-size: .75rem; font-weight: 600; margin-left: 8px; }
";

    /// <summary>Stat-card row — total entries / unique permission sets / distinct users.</summary>
    internal static void AppendStatsCards(StringBuilder sb, int totalEntries, int uniquePermSets, int distinctUsers)
    {
        // Stat labels come from the current UI language at build time; the document head still
        // declares lang="en".
        var tr = TranslationSource.Instance; sb.AppendLine("<div class=\"stats\">");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{totalEntries}</div><div class=\"label\">{tr["report.stat.total_entries"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{uniquePermSets}</div><div class=\"label\">{tr["report.stat.unique_permission_sets"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{distinctUsers}</div><div class=\"label\">{tr["report.stat.distinct_users_groups"]}</div></div>");
        sb.AppendLine("</div>");
    }

    /// <summary>Filter text input wrap (placeholder + filterTable onkeyup hook).</summary>
    internal static void AppendFilterInput(StringBuilder sb)
    {
        var tr = TranslationSource.Instance; sb.AppendLine("<div class=\"filter-wrap\">");
        sb.AppendLine($"  <input type=\"text\" id=\"filter\" placeholder=\"{tr["report.filter.placeholder_permissions"]}\" onkeyup=\"filterTable()\" />");
        sb.AppendLine("</div>");
    }

    /// <summary>
    /// Inline JS — section-header collapse, group expansion, filter logic. One copy
    /// drives both reports.
    /// </summary>
    internal static void AppendInlineJs(StringBuilder sb)
    {
        sb.AppendLine("<script>");
        sb.AppendLine(InlineJs);
        sb.AppendLine("</script>");
    }

    /// <summary>
    /// The filter has two modes: with no section-header rows every non-member row is matched alone;
    /// with sections a header stays visible while any member matches or its own text matches, and a
    /// header match reveals all its members. Group member rows (data-group) are never shown by
    /// filtering, only by their toggle.
    /// </summary>
    internal const string InlineJs = @"function filterTable() {
  var input = document.getElementById('filter').value.toLowerCase();
  var sections = document.querySelectorAll('#permTable tbody tr.section-header');
  if (sections.length === 0) {
    document.querySelectorAll('#permTable tbody tr').forEach(function(row) {
      if (row.hasAttribute('data-group')) return;
      row.style.display = row.textContent.toLowerCase().indexOf(input) > -1 ? '' : 'none';
    });
    return;
  }
  if (!input) {
    sections.forEach(function(hdr) {
      hdr.style.display = '';
      var sid = hdr.getAttribute('data-section');
      var collapsed = hdr.classList.contains('collapsed');
      document.querySelectorAll('[data-section-member=' + sid + ']:not([data-group])').forEach(function(r) {
        r.style.display = collapsed ? 'none' : '';
      });
    });
    return;
  }
  sections.forEach(function(hdr) {
    var sid = hdr.getAttribute('data-section');
    var members = document.querySelectorAll('[data-section-member=' + sid + ']:not([data-group])');
    var anyMatch = false;
    members.forEach(function(r) {
      var match = r.textContent.toLowerCase().indexOf(input) > -1;
      r.style.display = match ? '' : 'none';
      if (match) anyMatch = true;
    });
    if (!anyMatch && hdr.textContent.toLowerCase().indexOf(input) > -1) {
      anyMatch = true;
      members.forEach(function(r) { r.style.display = ''; });
    }
    hdr.style.display = anyMatch ? '' : 'none';
  });
}
document.addEventListener('click', function(ev) {
  var hdr = ev.target.closest('.section-header');
  if (hdr) {
    var sid = hdr.getAttribute('data-section');
    hdr.classList.toggle('collapsed');
    var collapsed = hdr.classList.contains('collapsed');
    document.querySelectorAll('[data-section-member=' + sid + ']').forEach(function(r) {
      if (r.hasAttribute('data-group')) { r.style.display = 'none'; return; }
      r.style.display = collapsed ? 'none' : '';
    });
    return;
  }
  var trigger = ev.target.closest('.group-expandable');
  if (!trigger) return;
  var id = trigger.getAttribute('data-group-target');
  if (!id) return;
  document.querySelectorAll('#permTable tbody tr').forEach(function(r) {
    if (r.getAttribute('data-group') === id) {
      r.style.display = r.style.display === 'none' ? '' : 'none';
    }
  });
});";

    /// <summary>
    /// Render user-pill spans for a semicolon-separated logins/names pair, expanding
    /// SharePoint groups inline when <paramref name="groupMembers"/> carries
    /// resolved members for the site of <paramref name="objectUrl"/>. Each expandable
    /// group gets the toggle id <c>grpmem{grpMemIdx}</c>; <paramref name="grpMemIdx"/>
    /// is advanced per emitted member row.
    /// </summary>
    internal static (string pills, string memberRows) BuildUserPillsCell(
        string userLogins, string userNames, string principalType,
        IReadOnlyDictionary<string, IReadOnlyList<ResolvedMember>>? groupMembers,
        string objectUrl,
        int colSpan, ref int grpMemIdx,
        string? targetLabel = null,
        string? sharingLinkType = null,
        bool hideSystemGroupRaw = false,
        string? sectionId = null)
    {
        // Logins and names are paired by position, so empty entries are kept while splitting and
        // skipped per pair; a blank name in the middle keeps every later name on its own login.
        var logins = userLogins.Split(';');
        var names = userNames.Split(';');
        var pills = new StringBuilder();
        var groupMemberRows = new StringBuilder();

        for (int i = 0; i < logins.Length; i++)
        {
            if (logins[i].Length == 0) continue;
            string login = logins[i].Trim();
            // Fall back to login for legacy entries that stored
            // empty DisplayName (e.g. broken-principal markers from PermissionsService).
            string name = i < names.Length && names[i].Trim().Length > 0 ? names[i].Trim() : login;
            // The #EXT# marker is matched case-insensitively anywhere in the login.
            bool isExternal = login.Contains("#EXT#", StringComparison.OrdinalIgnoreCase);
            // Classify SharePoint group names like "Members of team" so the
            // Report HTML hides the raw label and folds the classification into the
            // pill. For User principals classification stays None.
            var classification = principalType == "SharePointGroup"
                ? PermissionEntryHelper.Classify(name)
                : new SystemGroupClassification(SystemGroupKind.None, null, null, null, null, null);
            // LimitedAccess is a permission-tier marker ("no direct grant,
            // access flows via inheritance"), NOT a system group that should hide
            // its raw name. We hide only when the row actually has a user-facing
            // target to display in place of the raw label (caller passes a non-null
            // targetLabel). Bare LimitedAccess rows (caller passes null) keep the
            // legacy raw-name behaviour, so a row with no useful target still shows
            // "Join - Limited Access".
            bool hideRawName = hideSystemGroupRaw
                && classification.Kind != SystemGroupKind.None
                && classification.Kind != SystemGroupKind.LimitedAccessBare
                && !string.IsNullOrEmpty(targetLabel);

            // Members are looked up by the row's site and display name, not login, so the
            // dictionary keys must match the names column; a group missing from the dictionary
            // renders as a plain pill with no toggle.
            if (principalType == "SharePointGroup" && groupMembers != null &&
                groupMembers.TryGetValue(GroupMembersKey(objectUrl, name), out var members))
            {
                if (members.Count == 0)
                {
                    // Empty group: no toggle, no member row; group name still rendered.
                    var emptyCls = hideRawName ? "user-pill\" data-system-group=\"1" : "user-pill";
                    // The class string deliberately closes the class attribute and opens
                    // data-system-group, so the interpolation yields class="user-pill"
                    // data-system-group="1".
                    pills.Append($"<span class=\"{emptyCls}\" title=\"{HtmlEncode(TranslationSource.Instance["report.text.empty_group"])}\" data-email=\"{HtmlEncode(login)}\">");
                    if (hideRawName)
                    {
                        // Prepend the same Sharing-link badge to the
                        // empty-group fallback that the resolvable-group branch wears
                        // so both Anyone/People-in-org/Specific-people user-pill paths
                        // look identical in the HTML report.
                        if (!string.IsNullOrEmpty(sharingLinkType))
                            pills.Append(BuildSharingLinkBadge(sharingLinkType!));
                        pills.Append(HtmlEncode(targetLabel!));
                    }
                    else
                    {
                        pills.Append(HtmlEncode(name));
                    }
                    pills.Append("</span>");
                }
                else
                {
                    // The id must be unique across the whole document because the click handler
                    // matches data-group against every row in #permTable; callers share one
                    // grpMemIdx across all rows for that reason, e.g. three expandable groups
                    // yield grpmem0, grpmem1, grpmem2.
                    string grpMemberRowId = $"grpmem{grpMemIdx}";
                    var clickableCls = hideRawName ? "user-pill group-expandable\" data-system-group=\"1" : "user-pill group-expandable";
                    pills.Append($"<span class=\"{clickableCls}\" data-group-target=\"{HtmlEncode(grpMemberRowId)}\" data-email=\"{HtmlEncode(login)}\">");
                    if (hideRawName)
                    {
                        if (!string.IsNullOrEmpty(sharingLinkType))
                            pills.Append(BuildSharingLinkBadge(sharingLinkType!));
                        pills.Append(HtmlEncode(targetLabel!));
                    }
                    else
                    {
                        pills.Append(HtmlEncode(name));
                    }
                    pills.Append(" &#9660;</span>");
                    var memberList = string.Join(" &bull; ", members.Select(m =>
                        $"{HtmlEncode(m.DisplayName)} &lt;{HtmlEncode(m.Login)}&gt;"));
                    // Section-membership attribute lets the inline JS keep
                    // member rows bound to their section header — without this the
                    // filter could surface an orphan member row when the parent group
                    // section was filtered out.
                    var sectionAttr = sectionId != null ? $" data-section-member=\"{HtmlEncode(sectionId)}\"" : "";
                    // Member rows start hidden and span colSpan columns; the caller must insert
                    // them directly after the row that holds the pills.
                    groupMemberRows.AppendLine($"<tr data-group=\"{HtmlEncode(grpMemberRowId)}\"{sectionAttr} style=\"display:none\"><td colspan=\"{colSpan}\" style=\"padding-left:2em;font-size:.8rem;color:#555\">{memberList}</td></tr>");
                    grpMemIdx++;
                }
            }
            else if (hideRawName)
            {
                // System group with no resolvable member list (external user sessions,
                // anonymous, or unknown group principal) — fall back to a pill
                // showing just the target label.
                var labelCls = "user-pill\" data-system-group=\"1";
                pills.Append($"<span class=\"{labelCls}\">");
                if (!string.IsNullOrEmpty(sharingLinkType))
                    pills.Append(BuildSharingLinkBadge(sharingLinkType!));
                pills.Append(HtmlEncode(targetLabel!));
                pills.Append("</span>");
            }
            else
            {
                var cssClass = isExternal ? "user-pill external-user" : "user-pill";
                pills.Append($"<span class=\"{cssClass}\" data-email=\"{HtmlEncode(login)}\">{HtmlEncode(name)}</span>");
            }
        }

        return (pills.ToString(), groupMemberRows.ToString());
    }

    /// <summary>
    /// Emit the "Granted Through" cell. Combines the user-facing target link
    /// with the Sharing-link audience badge (Specific people / People in org /
    /// Anyone) so the HTML report mirrors the Excel "Granted Through" column text.
    /// When both target and sharing link are empty the fallback label is emitted
    /// unchanged.
    ///
    /// When <paramref name="hideSystemGroupRaw"/> is true and a target link is
    /// present, the raw label is omitted and the badge + hyperlink are emitted
    /// inline, without the `&rarr;` wrapper. Otherwise the raw label is followed by
    /// a `<div style="margin-top:4px">` holding the badge and the `&rarr;` link.
    /// </summary>
    internal static string BuildGrantedThroughCell(
        string grantedThrough, string? targetUrl, string? targetLabel,
        string? sharingLinkType, bool hideSystemGroupRaw = false)
    {
        // A target counts only when both URL and label are present; a URL without a label is
        // dropped entirely.
        bool hasTarget = !string.IsNullOrEmpty(targetUrl) && !string.IsNullOrEmpty(targetLabel);
        bool hasSharingBadge = !string.IsNullOrEmpty(sharingLinkType);
        // Inline path: system-group hide with a target hyperlink present — render
        // in-line so the cell does not indent under a raw label that is not there.
        bool inlineMode = hideSystemGroupRaw && hasTarget;
        var sb = new StringBuilder();
        if (!inlineMode)
            sb.Append(HtmlEncode(grantedThrough));
        // Neither target nor badge: only the encoded raw label is returned, with no wrapper div.
        if (!hasTarget && !hasSharingBadge)
            return sb.ToString();

        if (inlineMode)
        {
            if (hasSharingBadge)
                sb.Append(BuildSharingLinkBadge(sharingLinkType!));
            if (hasTarget)
            {
                sb.Append("<a href=\"");
                sb.Append(HtmlEncode(targetUrl!));
                sb.Append("\" target=\"_blank\">");
                sb.Append(HtmlEncode(targetLabel!));
                sb.Append("</a>");
            }
            return sb.ToString();
        }

        // Legacy / no-hide-raw path: badge sits in the trailing `→` div.
        sb.Append("<div style=\"margin-top:4px;font-size:.75rem;color:#555\">");
        if (hasSharingBadge)
            sb.Append(BuildSharingLinkBadge(sharingLinkType!));
        if (hasTarget)
        {
            sb.Append("&rarr; <a href=\"");
            sb.Append(HtmlEncode(targetUrl!));
            sb.Append("\" target=\"_blank\">");
            sb.Append(HtmlEncode(targetLabel!));
            sb.Append("</a>");
        }
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Render a colored badge for a raw sharing-link type marker.
    /// Centralised here so the HTML + Excel exports share one localized-label
    /// source via <see cref="SharepointToolbox.Core.Helpers.SharingLinkLabels"/>.
    ///
    /// Returns the badge HTML only — caller wraps in whatever cell layout it needs.
    /// </summary>
    internal static string BuildSharingLinkBadge(string rawLinkType)
    {
        // Colors are inserted into the style attribute unencoded, so they come from
        // SharingLinkLabels rather than from row data; only the label and raw type are encoded.
        var (label, risk) = SharingLinkLabels.Describe(rawLinkType);
        var (bg, fg) = SharingLinkLabels.Colors(risk);
        // Encode the label; the style attribute takes its colors from the risk
        // level. Wrap in <span class="badge"> so the global .badge CSS
        // shapes provide baseline geometry, then override per-risk via inline style.
        return $"<span class=\"badge\" style=\"background:{bg};color:{fg};margin-right:6px\" " +
               $"title=\"{HtmlEncode(rawLinkType)}\">{HtmlEncode(label)}</span>";
    }

    /// <summary>CSS class helper for object-type badges (matches both reports).</summary>
    internal static string ObjectTypeCss(string t) => t switch
    {
        "Site Collection" => "badge site-coll",
        "Site" => "badge site",
        "List" => "badge list",
        "Folder" => "badge folder",
        _ => "badge"
    };

    /// <summary>HTML-encode a value — null/empty → empty string.</summary>
    internal static string HtmlEncode(string? value)
    {
        // Ampersand is replaced first so the entities produced by later replacements are not
        // encoded twice.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }

    /// <summary>
    /// Key of a group's resolved members: the site collection of the object URL and the group
    /// name, so groups of the same name on two sites keep their own members.
    /// </summary>
    internal static string GroupMembersKey(string objectUrl, string groupName) =>
        $"{ReportSplitHelper.DeriveSiteCollectionUrl(objectUrl)}|{groupName}";
}
