/*
 * Renders user-access entries as HTML reports, with CSS and script inlined, and writes them to
 * disk as one file, one tabbed file, or one file per site or user. The split WriteAsync groups the
 * entries into partitions. It then either renders each partition with BuildHtml and passes the
 * pieces to a tab builder, or calls the single-file WriteAsync once per partition. BuildHtml
 * produces a two-view report: by user and by site, each grouped, filterable and sortable in the
 * browser. When merging is requested, it instead consolidates the entries and hands off to
 * BuildConsolidatedHtml, which renders one user-grouped table with collapsible location lists.
 * Entry text passes through HtmlEncode, labels come from TranslationSource, and the summary counts
 * in both layouts are computed from the raw entries.
 */
using System.Text;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Holds no state of its own, so one instance can build any number of reports. Every builder
/// returns a complete HTML string, and the writers only pass that string to ExportFileWriter.
/// </summary>
public class UserAccessHtmlExportService
{
    /// <summary>
    /// Splittable overload. When <paramref name="splitMode"/>
    /// is <see cref="ReportSplitMode.Single"/> the method delegates to the single-file writer.
    /// For <c>BySite</c>/<c>ByUser</c> with <c>layout == SingleTabbed</c> a single tabbed HTML file is produced
    /// (one tab per partition). With
    /// <c>layout == SeparateFiles</c> each partition's entries are rendered independently and written to a
    /// file named after the partition key under <paramref name="basePath"/>.
    /// </summary>
    public async Task WriteAsync(
        IReadOnlyList<UserAccessEntry> entries,
        string basePath,
        ReportSplitMode splitMode,
        HtmlSplitLayout layout,
        CancellationToken ct,
        bool mergePermissions = false,
        ReportBranding? branding = null)
    {
        // Single mode skips partitioning entirely, so basePath is used as the exact output file
        // path rather than as a base for derived names.
        if (splitMode == ReportSplitMode.Single)
        {
            // This call passes no split mode or layout, so overload resolution picks the
            // single-file WriteAsync below rather than recursing into this method.
            await WriteAsync(entries, basePath, ct, mergePermissions, branding);
            return;
        }

        // Any split mode other than Single and BySite falls into the user branch. BySite groups on
        // the (SiteUrl, SiteTitle) pair, so one URL seen with two different titles becomes two
        // partitions. ByUser keys are logins passed through SanitizeFileName so they can serve as
        // file names.
        IEnumerable<(string Key, IReadOnlyList<UserAccessEntry> Subset)> partitions =
            splitMode == ReportSplitMode.BySite
                ? entries.GroupBy(e => (e.SiteUrl, e.SiteTitle)).Select(g => (ReportSplitHelper.DeriveSiteLabel(g.Key.SiteUrl, g.Key.SiteTitle), (IReadOnlyList<UserAccessEntry>)g.ToList()))
                : entries.GroupBy(e => e.UserLogin).Select(g => (ReportSplitHelper.SanitizeFileName(g.Key), (IReadOnlyList<UserAccessEntry>)g.ToList()));

        // Materializing the deferred query means the grouping runs once, even though the list is
        // enumerated again in either branch below.
        var partitionList = partitions.ToList();

        if (layout == HtmlSplitLayout.SingleTabbed)
        {
            // Each tab gets a full standalone document from BuildHtml, with its own head, style
            // and script. The key becomes the tab label, and the same merge and branding options
            // apply to every partition.
            var tabContents = partitionList.Select(p => (p.Key, BuildHtml(p.Subset, mergePermissions, branding))).ToList();
            // The tabbed wrapper always uses the non-consolidated title, even when
            // mergePermissions is true.
            var title = TranslationSource.Instance["report.title.user_access"];
            var combined = ReportSplitHelper.BuildTabbedHtml(tabContents, title);
            // In tabbed mode basePath is the one output file. In separate-files mode it is only
            // the base that per-partition paths are derived from.
            await ExportFileWriter.WriteHtmlAsync(basePath, combined, ct);
            return;
        }

        // Labels that share a file name get numbered paths instead of overwriting each other.
        var usedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Partitions are written one after another, each awaited before the next starts.
        foreach (var (key, subset) in partitionList)
        {
            // Cancellation is checked between partitions, so files already written for earlier
            // partitions stay on disk when the token fires.
            ct.ThrowIfCancellationRequested();

            // The shared usedPaths set compares case-insensitively, so two keys that differ only
            // in letter case still count as a collision for the path helper.
            var partitionPath = ReportSplitHelper.BuildUniquePartitionPath(basePath, key, usedPaths);
            // This also resolves to the single-file overload, so the mergePermissions and branding
            // options apply to each partition file.
            await WriteAsync(subset, partitionPath, ct, mergePermissions, branding);
        }
    }

    // ---------------------------------------------------------------------------
    // Build
    // ---------------------------------------------------------------------------

    public string BuildHtml(IReadOnlyList<UserAccessEntry> entries, bool mergePermissions = false,
        ReportBranding? branding = null)
    {
        // Merging swaps the layout entirely: the consolidated builder gets both the merged rows
        // and the original entries, because its summary figures still come from the original
        // entries.
        if (mergePermissions)
        {
            var consolidated = PermissionConsolidator.Consolidate(entries);
            return BuildConsolidatedHtml(consolidated, entries, branding);
        }

        var t = TranslationSource.Instance;
        // Every figure here counts entries, not people. For example, one external user with three
        // entries gives externalCount 3 and totalUsers 1, and each high-privilege entry adds one
        // to highPrivCount.
        var totalAccesses = entries.Count;
        var totalUsers = entries.Select(e => e.UserLogin).Distinct().Count();
        // Sites are counted by distinct SiteUrl only, so titles play no part in this figure.
        var totalSites = entries.Select(e => e.SiteUrl).Distinct().Count();
        var highPrivCount = entries.Count(e => e.IsHighPrivilege);
        var externalCount = entries.Count(e => e.IsExternalUser);

        var sb = new StringBuilder();

        // --- Head + CSS ---
        sb.AppendLine("<!DOCTYPE html>");
        // The head and CSS are written inline so the saved file renders without any companion
        // files.
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{t["report.title.user_access"]}</title>");
        sb.AppendLine("<style>");
        // This style block is the same text as the one in BuildConsolidatedHtml. A visual change
        // has to be made in both places to keep the two report layouts consistent.
        sb.AppendLine(@"
* { box-sizing: border-box; margin: 0; padding: 0; }
body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; background: #f5f5f5; color: #333; }
h1 { padding: 20px 24px 10px; font-size: 1.5rem; color: #1a1a2e; }
.stats { display: flex; gap: 16px; padding: 0 24px 16px; flex-wrap: wrap; }
.stat-card { background: #fff; border-radius: 8px; padding: 14px 20px; min-width: 160px; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
.stat-card .value { font-size: 2rem; font-weight: 700; color: #1a1a2e; }
.stat-card .label { font-size: .8rem; color: #666; margin-top: 2px; }
/* View toggle */
.view-toggle { display: flex; gap: 8px; padding: 0 24px 12px; }
.view-toggle button { padding: 7px 18px; border: 1px solid #ccc; border-radius: 6px; background: #fff; cursor: pointer; font-size: .9rem; }
.view-toggle button.active { background: #1a1a2e; color: #fff; border-color: #1a1a2e; }
/* Filter */
.filter-wrap { padding: 0 24px 12px; }
#filter { width: 320px; padding: 8px 12px; border: 1px solid #ccc; border-radius: 6px; font-size: .95rem; }
/* Per-user summary cards */
.user-summary { padding: 0 24px 16px; display: flex; gap: 12px; flex-wrap: wrap; }
.user-card { background: #fff; border-radius: 8px; padding: 12px 16px; min-width: 200px; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
.user-card .user-name { font-weight: 600; font-size: .95rem; color: #1a1a2e; margin-bottom: 4px; }
.user-card .user-stats { font-size: .8rem; color: #555; }
.user-card.has-high-priv { border-left: 4px solid #dc2626; }
/* Table wrap */
.table-wrap { overflow-x: auto; padding: 0 24px 32px; }
table { width: 100%; border-collapse: collapse; background: #fff; border-radius: 8px; overflow: hidden; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
th { background: #1a1a2e; color: #fff; padding: 10px 14px; text-align: left; font-size: .85rem; white-space: nowrap; cursor: pointer; user-select: none; }
th:hover { background: #2d2d4e; }
td { padding: 9px 14px; border-bottom: 1px solid #eee; vertical-align: top; font-size: .875rem; }
tr:last-child td { border-bottom: none; }
tr:hover td { background: #fafafa; }
/* Group headers */
.group-header { cursor: pointer; background: #f0f0f0; padding: 10px 14px; font-weight: 600; font-size: .875rem; }
.group-header:hover { background: #e8e8e8; }
.group-header td { background: inherit !important; font-weight: 600; }
/* Badges */
.badge { display: inline-block; padding: 2px 8px; border-radius: 4px; font-size: .75rem; font-weight: 600; white-space: nowrap; }
/* Access type badges */
.access-direct    { background: #dbeafe; color: #1e40af; }
.access-group     { background: #dcfce7; color: #166534; }
.access-inherited { background: #f3f4f6; color: #374151; }
/* High privilege */
.high-priv { font-weight: 700; }
/* Guest badge */
.guest-badge { display: inline-block; padding: 2px 8px; border-radius: 12px; font-size: .75rem; font-weight: 600; background: #fff7ed; color: #9a3412; border: 1px solid #fed7aa; margin-left: 4px; }
/* User pills */
.user-pill { display: inline-block; background: #e0e7ff; color: #3730a3; border-radius: 12px; padding: 2px 10px; font-size: .75rem; margin: 2px 3px 2px 0; white-space: nowrap; }
a { color: #2563eb; text-decoration: none; }
a:hover { text-decoration: underline; }
.hidden { display: none; }
");
        // The closing tags follow directly after the verbatim CSS string, which ends with its own
        // line break.
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");

        // --- Body ---
        sb.AppendLine("<body>");

        // Branding header
        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));

        // Title
        sb.AppendLine($"<h1>{t["report.title.user_access"]}</h1>");

        // Summary stats
        sb.AppendLine("<div class=\"stats\">");
        // Each stat card is a value followed by a translated label. The five cards appear in a
        // fixed order: accesses, users, sites, high privilege, external.
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{totalAccesses}</div><div class=\"label\">{t["report.stat.total_accesses"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{totalUsers}</div><div class=\"label\">{t["report.stat.users_audited"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{totalSites}</div><div class=\"label\">{t["report.stat.sites_scanned"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{highPrivCount}</div><div class=\"label\">{t["report.stat.high_privilege"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{externalCount}</div><div class=\"label\">{t["report.stat.external_users"]}</div></div>");
        sb.AppendLine("</div>");

        // Per-user summary cards
        var byUser = entries.GroupBy(e => e.UserLogin).OrderBy(g => g.Key).ToList();
        sb.AppendLine("<div class=\"user-summary\">");
        foreach (var userGroup in byUser)
        {
            // The display name and the external flag shown for a user come from that user's first
            // entry only. Differing values on later entries for the same login are not reflected.
            var sample = userGroup.First();
            var displayName = HtmlEncode(sample.UserDisplayName);
            var login = HtmlEncode(userGroup.Key);
            // Worked example: a login with 12 entries over 3 distinct SiteUrls, 2 of them high
            // privilege, gives 12 accesses, 3 sites and 2 high-privilege, and its card gets the
            // red-bordered has-high-priv class.
            var accessCount = userGroup.Count();
            var siteCount = userGroup.Select(e => e.SiteUrl).Distinct().Count();
            var highPriv = userGroup.Count(e => e.IsHighPrivilege);
            var isExt = sample.IsExternalUser;
            var cardClass = highPriv > 0 ? "user-card has-high-priv" : "user-card";
            sb.AppendLine($"  <div class=\"{cardClass}\">");
            sb.AppendLine($"    <div class=\"user-name\">{displayName}{(isExt ? " <span class=\"guest-badge\">" + t["report.badge.guest"] + "</span>" : "")}</div>");
            sb.AppendLine($"    <div class=\"user-stats\">{login}</div>");
            // The high-privilege segment, with its red inline colour, is appended only when the
            // user has at least one high-privilege entry. With zero the line ends after the site
            // count.
            sb.AppendLine($"    <div class=\"user-stats\">{accessCount} {t["report.text.accesses"]} &bull; {siteCount} {t["report.text.sites_parens"]}{(highPriv > 0 ? $" &bull; <span style=\"color:#dc2626\">{highPriv} {t["report.text.high_priv"]}</span>" : "")}</div>");
            sb.AppendLine("  </div>");
        }
        sb.AppendLine("</div>");

        // View toggle
        sb.AppendLine("<div class=\"view-toggle\">");
        // The button ids and the 'user'/'site' arguments must match the element ids used by
        // toggleView in the script below. Renaming either side alone breaks the toggle.
        sb.AppendLine($"  <button id=\"btn-user\" class=\"active\" onclick=\"toggleView('user')\">{t["report.view.by_user"]}</button>");
        sb.AppendLine($"  <button id=\"btn-site\" onclick=\"toggleView('site')\">{t["report.view.by_site"]}</button>");
        sb.AppendLine("</div>");

        // Filter
        sb.AppendLine("<div class=\"filter-wrap\">");
        // filterTable runs on every keystroke and reads this input by its id, so the id is part of
        // the script contract.
        sb.AppendLine($"  <input type=\"text\" id=\"filter\" placeholder=\"{t["report.filter.placeholder_results"]}\" oninput=\"filterTable()\" />");
        sb.AppendLine("</div>");

        // --- View 1: By User ---
        sb.AppendLine("<div id=\"view-user\" class=\"table-wrap\">");
        sb.AppendLine("<table id=\"tbl-user\">");
        sb.AppendLine("<thead><tr>");
        // The numeric argument is the zero-based cell index that sortTable compares on, so header
        // order must match the cell order written for each data row.
        sb.AppendLine($"  <th onclick=\"sortTable('user',0)\">{t["report.col.site"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('user',1)\">{t["report.col.object_type"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('user',2)\">{t["report.col.object"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('user',3)\">{t["report.col.permission_level"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('user',4)\">{t["report.col.access_type"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('user',5)\">{t["report.col.granted_through"]}</th>");
        sb.AppendLine("</tr></thead>");
        sb.AppendLine("<tbody id=\"tbody-user\">");

        // Group ids are counted from zero per table. The by-user table uses the prefix ugrp and
        // the by-site table uses sgrp, so ids stay unique across the whole document, which
        // toggleGroup relies on because it searches the entire page.
        int groupIndex = 0;
        foreach (var userGroup in byUser)
        {
            var gid = $"ugrp{groupIndex++}";
            var displayName = HtmlEncode(userGroup.First().UserDisplayName);
            var isExt = userGroup.First().IsExternalUser;
            var totalForUser = userGroup.Count();
            // The guest badge in the group header is decided by the first entry, like the summary
            // card.
            var guestBadge = isExt ? " <span class=\"guest-badge\">" + t["report.badge.guest"] + "</span>" : "";

            // Clicking a group header collapses or expands every row whose data-group equals this
            // id.
            sb.AppendLine($"<tr class=\"group-header\" onclick=\"toggleGroup('{gid}')\">");
            // colspan 6 matches the six header columns, so the header row spans the full table
            // width.
            sb.AppendLine($"  <td colspan=\"6\">{displayName}{guestBadge} &mdash; {totalForUser} {t["report.text.access_es"]}</td>");
            sb.AppendLine("</tr>");

            foreach (var e in userGroup)
            {
                // High-privilege styling is applied only to the site and permission-level cells,
                // and the permission level also gets a warning glyph appended.
                var hp = e.IsHighPrivilege ? " class=\"high-priv\"" : "";
                var atBadge = AccessTypeBadge(e.AccessType);
                var warning = e.IsHighPrivilege ? " &#9888;" : "";
                // When the object title is empty or only repeats the site title, the Object cell
                // shows an em dash instead of the same name again.
                var objectColumn = IsRedundantObjectTitle(e.SiteTitle, e.ObjectTitle)
                    ? "&mdash;"
                    : HtmlEncode(e.ObjectTitle);

                // data-group ties each row to its header. The filter, group toggle and sort all
                // select rows by this attribute.
                sb.AppendLine($"<tr data-group=\"{gid}\">");
                sb.AppendLine($"  <td{hp}>{HtmlEncode(e.SiteTitle)}</td>");
                sb.AppendLine($"  <td>{HtmlEncode(e.ObjectType)}</td>");
                sb.AppendLine($"  <td>{objectColumn}</td>");
                sb.AppendLine($"  <td{hp}>{HtmlEncode(e.PermissionLevel)}{warning}</td>");
                sb.AppendLine($"  <td>{atBadge}</td>");
                // The Granted Through cell markup is built by the shared fragment helper from the
                // entry's grant, target and sharing-link fields.
                sb.AppendLine($"  <td>{PermissionHtmlFragments.BuildGrantedThroughCell(e.GrantedThrough, e.TargetUrl, e.TargetLabel, e.SharingLinkType, false)}</td>");
                sb.AppendLine("</tr>");
            }
        }

        sb.AppendLine("</tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine("</div>"); // view-user

        // --- View 2: By Site ---
        sb.AppendLine("<div id=\"view-site\" class=\"table-wrap hidden\">");
        sb.AppendLine("<table id=\"tbl-site\">");
        sb.AppendLine("<thead><tr>");
        sb.AppendLine($"  <th onclick=\"sortTable('site',0)\">{t["report.col.user"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('site',1)\">{t["report.col.object_type"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('site',2)\">{t["report.col.object"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('site',3)\">{t["report.col.permission_level"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('site',4)\">{t["report.col.access_type"]}</th>");
        sb.AppendLine($"  <th onclick=\"sortTable('site',5)\">{t["report.col.granted_through"]}</th>");
        sb.AppendLine("</tr></thead>");
        sb.AppendLine("<tbody id=\"tbody-site\">");

        // Site groups are keyed by SiteUrl alone and ordered by it, and the header shows the title
        // from the group's first entry.
        var bySite = entries.GroupBy(e => e.SiteUrl).OrderBy(g => g.Key).ToList();
        // The counter is reset for the site table, and the sgrp prefix below keeps these ids
        // distinct from the ugrp ids already used.
        groupIndex = 0;
        foreach (var siteGroup in bySite)
        {
            var gid = $"sgrp{groupIndex++}";
            var siteTitle = HtmlEncode(siteGroup.First().SiteTitle);
            var count = siteGroup.Count();

            sb.AppendLine($"<tr class=\"group-header\" onclick=\"toggleGroup('{gid}')\">");
            sb.AppendLine($"  <td colspan=\"6\">{siteTitle} &mdash; {count} {t["report.text.access_es"]}</td>");
            sb.AppendLine("</tr>");

            foreach (var e in siteGroup)
            {
                var hp = e.IsHighPrivilege ? " class=\"high-priv\"" : "";
                var atBadge = AccessTypeBadge(e.AccessType);
                var warning = e.IsHighPrivilege ? " &#9888;" : "";
                // Unlike the by-user table, where the guest badge sits on the group header, here
                // each row carries its own badge because one site group mixes many users.
                var guestBadge = e.IsExternalUser ? " <span class=\"guest-badge\">" + t["report.badge.guest"] + "</span>" : "";
                var objectColumn = IsRedundantObjectTitle(e.SiteTitle, e.ObjectTitle)
                    ? "&mdash;"
                    : HtmlEncode(e.ObjectTitle);

                sb.AppendLine($"<tr data-group=\"{gid}\">");
                // The first column of the site view holds the user's display name, which is what
                // sortTable column 0 compares in this view.
                sb.AppendLine($"  <td>{HtmlEncode(e.UserDisplayName)}{guestBadge}</td>");
                sb.AppendLine($"  <td>{HtmlEncode(e.ObjectType)}</td>");
                sb.AppendLine($"  <td>{objectColumn}</td>");
                sb.AppendLine($"  <td{hp}>{HtmlEncode(e.PermissionLevel)}{warning}</td>");
                sb.AppendLine($"  <td>{atBadge}</td>");
                sb.AppendLine($"  <td>{PermissionHtmlFragments.BuildGrantedThroughCell(e.GrantedThrough, e.TargetUrl, e.TargetLabel, e.SharingLinkType, false)}</td>");
                sb.AppendLine("</tr>");
            }
        }

        sb.AppendLine("</tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine("</div>"); // view-site

        // --- JavaScript ---
        sb.AppendLine("<script>");
        // Inside this verbatim C# string a doubled quote is emitted as a single quote, so the
        // selectors become tr[data-group="id"]. filterTable works only on the visible view's body
        // and rematches rows by their full lowercased text. It shows a group header only if that
        // header's group has a matching row, taking the group id from the row directly after the
        // header. sortTable flips direction per view-and-column key, so the first click sorts
        // ascending and the next descending. It sorts each group's rows separately and reinserts
        // them right after their header. Filtering sets matching rows back to visible, which also
        // reopens groups that were collapsed.
        sb.AppendLine(@"
var _currentView = 'user';
var _sortState = {};

function toggleView(view) {
  _currentView = view;
  document.getElementById('view-user').classList.toggle('hidden', view !== 'user');
  document.getElementById('view-site').classList.toggle('hidden', view !== 'site');
  document.getElementById('btn-user').classList.toggle('active', view === 'user');
  document.getElementById('btn-site').classList.toggle('active', view === 'site');
  // Re-apply filter to new view
  filterTable();
}

function filterTable() {
  var input = document.getElementById('filter').value.toLowerCase();
  var tbodyId = _currentView === 'user' ? 'tbody-user' : 'tbody-site';
  var tbody = document.getElementById(tbodyId);
  var rows = tbody.querySelectorAll('tr[data-group]');
  var groupsWithVisible = {};

  rows.forEach(function(row) {
    var matches = row.textContent.toLowerCase().indexOf(input) > -1;
    row.style.display = matches ? '' : 'none';
    if (matches) {
      groupsWithVisible[row.getAttribute('data-group')] = true;
    }
  });

  // Show/hide group headers based on whether they have visible children
  var headers = tbody.querySelectorAll('tr.group-header');
  headers.forEach(function(hdr) {
    // find next sibling rows until next header
    var next = hdr.nextElementSibling;
    var groupId = null;
    while (next && next.getAttribute('data-group')) {
      groupId = next.getAttribute('data-group');
      break;
    }
    if (groupId) {
      hdr.style.display = groupsWithVisible[groupId] ? '' : 'none';
    }
  });
}

function toggleGroup(id) {
  var rows = document.querySelectorAll('tr[data-group=""' + id + '""]');
  var isHidden = rows.length > 0 && rows[0].style.display === 'none';
  rows.forEach(function(r) { r.style.display = isHidden ? '' : 'none'; });
}

function sortTable(view, col) {
  var tbodyId = view === 'user' ? 'tbody-user' : 'tbody-site';
  var tbody = document.getElementById(tbodyId);
  var key = view + '_' + col;
  var asc = _sortState[key] !== true;
  _sortState[key] = asc;

  // Sort within each group separately
  var groupHeaders = Array.from(tbody.querySelectorAll('tr.group-header'));
  groupHeaders.forEach(function(hdr) {
    var groupId = null;
    var next = hdr.nextElementSibling;
    while (next && next.getAttribute('data-group')) {
      groupId = next.getAttribute('data-group');
      break;
    }
    if (!groupId) return;
    var groupRows = Array.from(tbody.querySelectorAll('tr[data-group=""' + groupId + '""]'));
    groupRows.sort(function(a, b) {
      var aText = (a.cells[col] ? a.cells[col].textContent : '').trim().toLowerCase();
      var bText = (b.cells[col] ? b.cells[col].textContent : '').trim().toLowerCase();
      return asc ? aText.localeCompare(bText) : bText.localeCompare(aText);
    });
    // Re-insert sorted rows after the group header
    var insertAfter = hdr;
    groupRows.forEach(function(row) {
      tbody.insertBefore(row, insertAfter.nextSibling);
      insertAfter = row;
    });
  });
}
");
        // The script sits at the end of the body, so it is parsed after all the elements it looks
        // up by id already exist.
        sb.AppendLine("</script>");

        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        // The whole document is returned as one string, with nothing written yet.
        return sb.ToString();
    }

    /// <summary>
    /// Builds the entire document in memory and then hands it to the file writer in one call. The
    /// split overload also uses this method for each partition file.
    /// </summary>
    public async Task WriteAsync(IReadOnlyList<UserAccessEntry> entries, string filePath, CancellationToken ct, bool mergePermissions = false, ReportBranding? branding = null)
    {
        var html = BuildHtml(entries, mergePermissions, branding);
        await ExportFileWriter.WriteHtmlAsync(filePath, html, ct);
    }

    // ---------------------------------------------------------------------------
    // Consolidated HTML (flattened rows)
    // ---------------------------------------------------------------------------

    private string BuildConsolidatedHtml(
        IReadOnlyList<ConsolidatedPermissionEntry> consolidated,
        IReadOnlyList<UserAccessEntry> entries,
        ReportBranding? branding)
    {
        // Summary figures below come from the raw entries, not from the consolidated rows, so the
        // stat cards and user cards match the non-merged report for the same data.
        var t = TranslationSource.Instance;
        var totalPermissions = entries.Count;
        var uniqueUsersCount = entries.Select(e => e.UserLogin).Distinct().Count();
        var totalSites = entries.Select(e => e.SiteUrl).Distinct().Count();
        var highPrivCount = entries.Count(e => e.IsHighPrivilege);
        var externalCount = entries.Count(e => e.IsExternalUser);

        var sb = new StringBuilder();

        // --- Head + CSS ---
        sb.AppendLine("<!DOCTYPE html>");
        // Same document skeleton as BuildHtml but with the consolidated title, so the two layouts
        // can be told apart in the browser tab.
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        sb.AppendLine($"<title>{t["report.title.user_access_consolidated"]}</title>");
        sb.AppendLine("<style>");
        // Same style text as the block in BuildHtml, repeated so the consolidated document is also
        // self-contained.
        sb.AppendLine(@"
* { box-sizing: border-box; margin: 0; padding: 0; }
body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; background: #f5f5f5; color: #333; }
h1 { padding: 20px 24px 10px; font-size: 1.5rem; color: #1a1a2e; }
.stats { display: flex; gap: 16px; padding: 0 24px 16px; flex-wrap: wrap; }
.stat-card { background: #fff; border-radius: 8px; padding: 14px 20px; min-width: 160px; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
.stat-card .value { font-size: 2rem; font-weight: 700; color: #1a1a2e; }
.stat-card .label { font-size: .8rem; color: #666; margin-top: 2px; }
/* View toggle */
.view-toggle { display: flex; gap: 8px; padding: 0 24px 12px; }
.view-toggle button { padding: 7px 18px; border: 1px solid #ccc; border-radius: 6px; background: #fff; cursor: pointer; font-size: .9rem; }
.view-toggle button.active { background: #1a1a2e; color: #fff; border-color: #1a1a2e; }
/* Filter */
.filter-wrap { padding: 0 24px 12px; }
#filter { width: 320px; padding: 8px 12px; border: 1px solid #ccc; border-radius: 6px; font-size: .95rem; }
/* Per-user summary cards */
.user-summary { padding: 0 24px 16px; display: flex; gap: 12px; flex-wrap: wrap; }
.user-card { background: #fff; border-radius: 8px; padding: 12px 16px; min-width: 200px; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
.user-card .user-name { font-weight: 600; font-size: .95rem; color: #1a1a2e; margin-bottom: 4px; }
.user-card .user-stats { font-size: .8rem; color: #555; }
.user-card.has-high-priv { border-left: 4px solid #dc2626; }
/* Table wrap */
.table-wrap { overflow-x: auto; padding: 0 24px 32px; }
table { width: 100%; border-collapse: collapse; background: #fff; border-radius: 8px; overflow: hidden; box-shadow: 0 1px 4px rgba(0,0,0,.1); }
th { background: #1a1a2e; color: #fff; padding: 10px 14px; text-align: left; font-size: .85rem; white-space: nowrap; cursor: pointer; user-select: none; }
th:hover { background: #2d2d4e; }
td { padding: 9px 14px; border-bottom: 1px solid #eee; vertical-align: top; font-size: .875rem; }
tr:last-child td { border-bottom: none; }
tr:hover td { background: #fafafa; }
/* Group headers */
.group-header { cursor: pointer; background: #f0f0f0; padding: 10px 14px; font-weight: 600; font-size: .875rem; }
.group-header:hover { background: #e8e8e8; }
.group-header td { background: inherit !important; font-weight: 600; }
/* Badges */
.badge { display: inline-block; padding: 2px 8px; border-radius: 4px; font-size: .75rem; font-weight: 600; white-space: nowrap; }
/* Access type badges */
.access-direct    { background: #dbeafe; color: #1e40af; }
.access-group     { background: #dcfce7; color: #166534; }
.access-inherited { background: #f3f4f6; color: #374151; }
/* High privilege */
.high-priv { font-weight: 700; }
/* Guest badge */
.guest-badge { display: inline-block; padding: 2px 8px; border-radius: 12px; font-size: .75rem; font-weight: 600; background: #fff7ed; color: #9a3412; border: 1px solid #fed7aa; margin-left: 4px; }
/* User pills */
.user-pill { display: inline-block; background: #e0e7ff; color: #3730a3; border-radius: 12px; padding: 2px 10px; font-size: .75rem; margin: 2px 3px 2px 0; white-space: nowrap; }
a { color: #2563eb; text-decoration: none; }
a:hover { text-decoration: underline; }
.hidden { display: none; }
");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");

        // --- Body ---
        sb.AppendLine("<body>");

        // Branding header
        sb.Append(BrandingHtmlHelper.BuildBrandingHeader(branding));

        // Title
        sb.AppendLine($"<h1>{t["report.title.user_access_consolidated"]}</h1>");

        // Summary stats
        sb.AppendLine("<div class=\"stats\">");
        // Total accesses counts raw entries, so it can exceed the number of rows in the table
        // below, where several entries are merged into one row.
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{totalPermissions}</div><div class=\"label\">{t["report.stat.total_accesses"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{uniqueUsersCount}</div><div class=\"label\">{t["report.stat.users_audited"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{totalSites}</div><div class=\"label\">{t["report.stat.sites_scanned"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{highPrivCount}</div><div class=\"label\">{t["report.stat.high_privilege"]}</div></div>");
        sb.AppendLine($"  <div class=\"stat-card\"><div class=\"value\">{externalCount}</div><div class=\"label\">{t["report.stat.external_users"]}</div></div>");
        sb.AppendLine("</div>");

        // Per-user summary cards
        var byUser = entries.GroupBy(e => e.UserLogin).OrderBy(g => g.Key).ToList();
        sb.AppendLine("<div class=\"user-summary\">");
        foreach (var userGroup in byUser)
        {
            var sample = userGroup.First();
            var displayName = HtmlEncode(sample.UserDisplayName);
            var login = HtmlEncode(userGroup.Key);
            var accessCount = userGroup.Count();
            var siteCount = userGroup.Select(e => e.SiteUrl).Distinct().Count();
            var highPriv = userGroup.Count(e => e.IsHighPrivilege);
            var isExt = sample.IsExternalUser;
            var cardClass = highPriv > 0 ? "user-card has-high-priv" : "user-card";
            sb.AppendLine($"  <div class=\"{cardClass}\">");
            sb.AppendLine($"    <div class=\"user-name\">{displayName}{(isExt ? " <span class=\"guest-badge\">" + t["report.badge.guest"] + "</span>" : "")}</div>");
            sb.AppendLine($"    <div class=\"user-stats\">{login}</div>");
            sb.AppendLine($"    <div class=\"user-stats\">{accessCount} {t["report.text.accesses"]} &bull; {siteCount} {t["report.text.sites_parens"]}{(highPriv > 0 ? $" &bull; <span style=\"color:#dc2626\">{highPriv} {t["report.text.high_priv"]}</span>" : "")}</div>");
            sb.AppendLine("  </div>");
        }
        sb.AppendLine("</div>");

        // View toggle (no site view for consolidated)
        sb.AppendLine("<div class=\"view-toggle\">");
        // The single button has no onclick handler, and this document's script defines no
        // toggleView, so it serves only as a label for the one view.
        sb.AppendLine($"  <button id=\"btn-user\" class=\"active\">{t["report.view.by_user"]}</button>");
        sb.AppendLine("</div>");

        // Filter
        sb.AppendLine("<div class=\"filter-wrap\">");
        // Keeps the same filter input id because the script below reads it by that id.
        sb.AppendLine($"  <input type=\"text\" id=\"filter\" placeholder=\"{t["report.filter.placeholder_results"]}\" oninput=\"filterTable()\" />");
        sb.AppendLine("</div>");

        // --- Single Table: By User with flattened rows ---
        sb.AppendLine("<div id=\"view-user\" class=\"table-wrap\">");
        sb.AppendLine("<table id=\"tbl-user\">");
        sb.AppendLine("<thead><tr>");
        // These headers have no sort handlers, so the consolidated table keeps the order it is
        // written in.
        sb.AppendLine($"  <th>{t["report.col.user"]}</th>");
        sb.AppendLine($"  <th>{t["report.col.permission_level"]}</th>");
        sb.AppendLine($"  <th>{t["report.col.access_type"]}</th>");
        sb.AppendLine($"  <th>{t["report.col.granted_through"]}</th>");
        sb.AppendLine($"  <th>{t["report.col.sites"]}</th>");
        sb.AppendLine("</tr></thead>");
        sb.AppendLine("<tbody id=\"tbody-user\">");

        // Groups the merged rows by login and orders them the same way as the user cards above.
        var consolidatedByUser = consolidated.GroupBy(c => c.UserLogin).OrderBy(g => g.Key).ToList();
        int groupIndex = 0;
        // One location counter runs across all users, so every loc id is unique in the document,
        // and its prefix differs from ugrp, which the filter script depends on.
        int locGroupIndex = 0;
        foreach (var userGroup in consolidatedByUser)
        {
            var gid = $"ugrp{groupIndex++}";
            var displayName = HtmlEncode(userGroup.First().UserDisplayName);
            var isExt = userGroup.First().IsExternalUser;
            // This count is of consolidated rows for the user, not of raw entries. For example,
            // three entries that merge into one row give 1 here.
            var totalForUser = userGroup.Count();
            var guestBadge = isExt ? " <span class=\"guest-badge\">" + t["report.badge.guest"] + "</span>" : "";

            sb.AppendLine($"<tr class=\"group-header\" onclick=\"toggleGroup('{gid}')\">");
            // colspan 5 matches the five columns of this table.
            sb.AppendLine($"  <td colspan=\"5\">{displayName}{guestBadge} &mdash; {totalForUser} {t["report.text.permissions_parens"]}</td>");
            sb.AppendLine("</tr>");

            foreach (var c in userGroup)
            {
                var hp = c.IsHighPrivilege ? " class=\"high-priv\"" : "";
                var atBadge = AccessTypeBadge(c.AccessType);
                var warning = c.IsHighPrivilege ? " &#9888;" : "";

                // Main row with the primary location
                sb.AppendLine($"<tr data-group=\"{gid}\">");
                // Each row repeats the user name and the guest badge taken from the group's first
                // row, so the name column stays readable after filtering hides the header.
                sb.AppendLine($"  <td{hp}>{HtmlEncode(c.UserDisplayName)}{guestBadge}</td>");
                sb.AppendLine($"  <td{hp}>{HtmlEncode(c.PermissionLevel)}{warning}</td>");
                sb.AppendLine($"  <td>{atBadge}</td>");
                sb.AppendLine($"  <td>{PermissionHtmlFragments.BuildGrantedThroughCell(c.GrantedThrough, c.TargetUrl, c.TargetLabel, c.SharingLinkType, false)}</td>");

                // One location is shown inline. Two or more are collapsed behind a clickable count
                // badge with hidden detail rows.
                if (c.LocationCount == 1)
                {
                    var loc = c.Locations[0];
                    // A redundant or empty object title collapses to just the site title.
                    // Otherwise the cell reads "Site › Object". Example: site "HR" with object
                    // "hr" prints only "HR".
                    var locDisplay = IsRedundantObjectTitle(loc.SiteTitle, loc.ObjectTitle)
                        ? HtmlEncode(loc.SiteTitle)
                        : HtmlEncode(loc.SiteTitle) + " &rsaquo; " + HtmlEncode(loc.ObjectTitle);
                    sb.AppendLine($"  <td>{locDisplay}</td>");
                    sb.AppendLine("</tr>");
                }
                else
                {
                    // The badge toggles the loc group id, not the user's ugrp id, so expanding
                    // locations leaves the surrounding user group untouched.
                    var locGid = $"loc{locGroupIndex++}";
                    // The badge shows the location count followed by a translated unit label.
                    sb.AppendLine($"  <td><span class=\"badge\" onclick=\"toggleGroup('{locGid}')\" style=\"cursor:pointer\">{c.LocationCount} {TranslationSource.Instance["report.text.sites_unit"]}</span></td>");
                    sb.AppendLine("</tr>");

                    // Hidden detail rows
                    foreach (var loc in c.Locations)
                    {
                        // Detail rows link the site title to its SiteUrl, which is HTML-encoded
                        // because it lands inside a double-quoted href attribute.
                        var locText = IsRedundantObjectTitle(loc.SiteTitle, loc.ObjectTitle)
                            ? $"<a href=\"{HtmlEncode(loc.SiteUrl)}\">{HtmlEncode(loc.SiteTitle)}</a>"
                            : $"<a href=\"{HtmlEncode(loc.SiteUrl)}\">{HtmlEncode(loc.SiteTitle)}</a> &rsaquo; {HtmlEncode(loc.ObjectTitle)}";

                        // Detail rows start hidden inline. toggleGroup sees display 'none' on the
                        // first row and so makes the whole set visible on the first click.
                        sb.AppendLine($"<tr data-group=\"{locGid}\" style=\"display:none\">");
                        // colspan 5 makes each detail row span the full table, and the left
                        // padding sets it apart from the main rows.
                        sb.AppendLine($"  <td colspan=\"5\" style=\"padding-left:2em\">");
                        sb.AppendLine($"    {locText}");
                        sb.AppendLine("  </td>");
                        sb.AppendLine("</tr>");
                    }
                }
            }
        }

        sb.AppendLine("</tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine("</div>"); // view-user

        // --- JavaScript ---
        sb.AppendLine("<script>");
        // This script has no view switching or sorting. filterTable skips any row whose data-group
        // starts with loc, so collapsed location lists keep their own state and user groups are
        // judged only by their main rows. A header is shown when the row after it, the user's
        // first main row, belongs to a group with a match. toggleGroup is shared by the user
        // headers and the location badges.
        sb.AppendLine(@"
var _sortState = {};

function filterTable() {
  var input = document.getElementById('filter').value.toLowerCase();
  var tbody = document.getElementById('tbody-user');
  var rows = tbody.querySelectorAll('tr[data-group]');
  var groupsWithVisible = {};

  rows.forEach(function(row) {
    // Skip hidden sub-rows that belong to location groups (loc...)
    if (row.getAttribute('data-group').indexOf('loc') === 0) return;
    var matches = row.textContent.toLowerCase().indexOf(input) > -1;
    row.style.display = matches ? '' : 'none';
    if (matches) {
      groupsWithVisible[row.getAttribute('data-group')] = true;
    }
  });

  // Show/hide group headers based on whether they have visible children
  var headers = tbody.querySelectorAll('tr.group-header');
  headers.forEach(function(hdr) {
    var next = hdr.nextElementSibling;
    var groupId = null;
    while (next && next.getAttribute('data-group')) {
      groupId = next.getAttribute('data-group');
      break;
    }
    if (groupId) {
      hdr.style.display = groupsWithVisible[groupId] ? '' : 'none';
    }
  });
}

function toggleGroup(id) {
  var rows = document.querySelectorAll('tr[data-group=""' + id + '""]');
  var isHidden = rows.length > 0 && rows[0].style.display === 'none';
  rows.forEach(function(r) { r.style.display = isHidden ? '' : 'none'; });
}
");
        // As in BuildHtml, the script comes after the table so every id it uses is already present
        // when it runs.
        sb.AppendLine("</script>");

        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }

    // ---------------------------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Renders an <see cref="AccessType"/> as a styled badge with translated label.
    /// </summary>
    private static string AccessTypeBadge(AccessType accessType)
    {
        // Labels are looked up in the current translation on each call, so the badge text follows
        // whatever language TranslationSource holds at build time.
        var t = TranslationSource.Instance;
        // The three known access types map to their coloured badge class and translated label. Any
        // other value falls back to a plain badge showing the encoded enum name.
        return accessType switch
        {
            AccessType.Direct => "<span class=\"badge access-direct\">" + t["report.badge.direct"] + "</span>",
            AccessType.Group => "<span class=\"badge access-group\">" + t["report.badge.group"] + "</span>",
            AccessType.Inherited => "<span class=\"badge access-inherited\">" + t["report.badge.inherited"] + "</span>",
            _ => "<span class=\"badge\">" + HtmlEncode(accessType.ToString()) + "</span>"
        };
    }

    /// <summary>
    /// Treats an object title as redundant when it is null, empty or whitespace, or when it equals
    /// the site title after trimming both and ignoring case.
    /// </summary>
    private static bool IsRedundantObjectTitle(string? siteTitle, string? objectTitle)
    {
        if (string.IsNullOrWhiteSpace(objectTitle))
            return true;

        // A null site title is compared as an empty string. Example: site "HR " and object " hr"
        // trim to "HR" and "hr", compare equal ignoring case, and return true.
        return string.Equals((siteTitle ?? string.Empty).Trim(), objectTitle.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applied to entry data such as names, titles, logins and URLs before it is placed into text
    /// or attribute positions in the generated markup.
    /// </summary>
    private static string HtmlEncode(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // Replace "&" first. If it ran later, it would re-encode the entities made by the other
        // replacements, so "<" would become "&amp;lt;". Null or empty input returns an empty
        // string. Quotes are encoded too, because the result is also placed inside double-quoted
        // attributes such as href.
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }
}
