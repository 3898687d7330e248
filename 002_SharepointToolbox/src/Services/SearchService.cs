/*
 * Runs a paged SharePoint keyword search for documents and returns the rows that pass client-side
 * filters. SearchFilesAsync builds the KQL with BuildKql and checks its length. It then requests
 * batches of BatchSize rows and turns each kept row into a result through ParseRow and the Str,
 * Date and ParseSize helpers. Rows under /_vti_history/ are dropped, as are rows whose file name
 * and title both miss the optional regex. Paging stops when a batch is empty, the result cap is
 * reached or the start row passes MaxStartRow.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;
using System.Text.RegularExpressions;

namespace SharepointToolbox.Services;

public class SearchService : ISearchService
{
    /// <summary>
    /// Rows requested per query; startRow advances by this amount whether or not the rows in a
    /// batch are kept.
    /// </summary>
    private const int BatchSize = 500;
    /// <summary>
    /// Caps both the start row of the last batch and the number of results returned.
    /// </summary>
    private const int MaxStartRow = 50_000;

    public async Task<IReadOnlyList<SearchResult>> SearchFilesAsync(
        ClientContext ctx,
        SearchOptions options,
        IProgress<OperationProgress> progress,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        string kql = BuildKql(options);
        ValidateKqlLength(kql);

        Regex? regexFilter = null;
        if (!string.IsNullOrWhiteSpace(options.Regex))
        {
            // The regex is built before any query is sent, so an invalid pattern throws
            // ArgumentException without a network call; a match that runs past the two-second
            // timeout throws RegexMatchTimeoutException out of the search.
            regexFilter = new Regex(
                options.Regex,
                RegexOptions.IgnoreCase | RegexOptions.Compiled,
                TimeSpan.FromSeconds(2));
        }

        var allResults = new List<SearchResult>();
        int startRow = 0;
        // A requested MaxResults of 80,000 becomes 50,000.
        int maxResults = Math.Min(options.MaxResults, MaxStartRow);

        do
        {
            ct.ThrowIfCancellationRequested();

            var query = new KeywordQuery(ctx)
            {
                QueryText = kql,
                StartRow = startRow,
                RowLimit = BatchSize,
                TrimDuplicates = false
            };

            // These are the keys that ParseRow and the path check read later; a property missing
            // from a row comes back as empty or null in the parsed result.
            foreach (var prop in new[] { "Title", "Path", "Author", "LastModifiedTime", "FileExtension", "Created", "ModifiedBy", "Size" })
                query.SelectProperties.Add(prop);

            var executor = new SearchExecutor(ctx);
            var result = executor.ExecuteQuery(query);
            // ExecuteQuery only queues the request; result.Value is filled by the round trip
            // inside the retry helper, so it must not be read before this await.
            await ExecuteQueryRetryHelper.ExecuteQueryRetryAsync(ctx, progress, ct);

            var table = result.Value.FirstOrDefault(t =>
                t.TableType == KnownTableTypes.RelevantResults);

            // A missing or empty RelevantResults table means there are no more rows, which ends
            // the paging loop.
            if (table == null || table.RowCount == 0) break;

            // ResultRows items arrive as either IDictionary or IEnumerable<KeyValuePair>
            // depending on context (defensive cast guard)
            foreach (var row in table.ResultRows)
            {
                IDictionary<string, object>? d;
                if (row is IDictionary<string, object> typed)
                {
                    d = typed;
                }
                else if (row is System.Collections.IDictionary untyped)
                {
                    // Keys are turned into strings and null values become empty strings, so Str
                    // sees the same shape as it does for a typed row.
                    d = new Dictionary<string, object>();
                    foreach (System.Collections.DictionaryEntry entry in untyped)
                        d[entry.Key!.ToString()!] = entry.Value ?? string.Empty;
                }
                else
                {
                    continue; // unexpected ResultRows item type — skip defensively
                }
                // Version-history copies are skipped before parsing and do not count toward the
                // result cap.
                if (Str(d, "Path").Contains("/_vti_history/", StringComparison.OrdinalIgnoreCase)) continue;
                var searchResult = ParseRow(d);

                // Client-side Regex post-filter: applies to filename/title only (not file content).
                if (regexFilter != null)
                {
                    string fileName = Path.GetFileName(searchResult.Path);
                    string title = searchResult.Title;
                    if (!regexFilter.IsMatch(fileName) && !regexFilter.IsMatch(title))
                        continue;
                }

                allResults.Add(searchResult);

                // Returning here skips the progress report for the partial batch.
                if (allResults.Count >= maxResults) return allResults;
            }

            progress.Report(new OperationProgress(allResults.Count, maxResults,
                $"Retrieved {allResults.Count:N0} results…"));

            // With MaxStartRow at 50,000 the loop can request at most 101 batches, with start rows
            // 0 through 50,000.
            startRow += BatchSize;
        }
        while (startRow <= MaxStartRow && allResults.Count < maxResults);

        return allResults;
    }

    private static SearchResult ParseRow(IDictionary<string, object> row) => new()
    {
        Title = Str(row, "Title"),
        Path = Str(row, "Path"),
        FileExtension = Str(row, "FileExtension"),
        Created = Date(row, "Created"),
        LastModified = Date(row, "LastModifiedTime"),
        Author = Str(row, "Author"),
        ModifiedBy = Str(row, "ModifiedBy"),
        SizeBytes = ParseSize(row, "Size")
    };

    private static string Str(IDictionary<string, object> r, string key) =>
        r.TryGetValue(key, out var v) ? v?.ToString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns null when the key is missing or the text does not parse in the current culture.
    /// </summary>
    private static DateTime? Date(IDictionary<string, object> r, string key) =>
        DateTime.TryParse(Str(r, key), out var d) ? d : null;

    /// <summary>
    /// Non-digits are stripped before parsing, so "1,234" becomes 1234; an empty or missing value
    /// gives 0.
    /// </summary>
    private static long ParseSize(IDictionary<string, object> r, string key) =>
        long.TryParse(Regex.Replace(Str(r, key), "[^0-9]", ""), out var n) ? n : 0;

    /// <summary>
    /// Builds a SharePoint Search KQL string from the provided options.
    /// Always includes ContentType:Document as the base filter.
    /// Multiple extensions are joined with OR inside a grouped clause.
    /// </summary>
    internal static string BuildKql(SearchOptions opts)
    {
        // For Extensions [".PDF", "docx"] and no other options, the result is ContentType:Document
        // AND (FileExtension:pdf OR FileExtension:docx).
        var clauses = new List<string>
        {
            "ContentType:Document"
        };
        if (opts.Extensions.Length > 0)
        {
            var extClauses = opts.Extensions.Select(e => $"FileExtension:{e.TrimStart('.').ToLowerInvariant()}");
            clauses.Add($"({string.Join(" OR ", extClauses)})");
        }
        if (opts.CreatedAfter.HasValue)  clauses.Add($"Created>={opts.CreatedAfter.Value:yyyy-MM-dd}");
        if (opts.CreatedBefore.HasValue) clauses.Add($"Created<={opts.CreatedBefore.Value:yyyy-MM-dd}");
        if (opts.ModifiedAfter.HasValue)  clauses.Add($"Write>={opts.ModifiedAfter.Value:yyyy-MM-dd}");
        if (opts.ModifiedBefore.HasValue) clauses.Add($"Write<={opts.ModifiedBefore.Value:yyyy-MM-dd}");
        // Double quotes are removed from the name so it cannot close the quoted phrase early.
        if (!string.IsNullOrEmpty(opts.CreatedBy))  clauses.Add($"Author:\"{opts.CreatedBy.Replace("\"", string.Empty)}\"");
        if (!string.IsNullOrEmpty(opts.ModifiedBy)) clauses.Add($"ModifiedBy:\"{opts.ModifiedBy.Replace("\"", string.Empty)}\"");
        // Path: the scanned site, narrowed to the library when one is given, since the index spans
        // the tenant.
        if (!string.IsNullOrEmpty(opts.SiteUrl))
        {
            // The trailing wildcard matches every item under the site or library path; slashes are
            // trimmed so exactly one separates site and library.
            clauses.Add($"Path:\"{opts.SiteUrl.TrimEnd('/')}/{opts.Library?.TrimStart('/')}*\"");
        }
        return string.Join(" AND ", clauses);
    }

    private static void ValidateKqlLength(string kql)
    {
        // The length is checked before any request is sent, so an over-long query fails without
        // contacting SharePoint.
        if (kql.Length > 4096)
            throw new InvalidOperationException(
                $"KQL query exceeds 4096-character SharePoint Search limit ({kql.Length} chars). " +
                "Reduce the number of extension filters.");
    }
}
