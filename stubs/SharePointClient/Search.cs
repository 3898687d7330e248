// Stand-in for SharePoint search in the client library (not the real library): keyword queries
// evaluated against the files of the in-memory tenant's document libraries.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using SharePointStandIn;

namespace Microsoft.SharePoint.Client.Search.Query;

public class KeywordQuery
{
    public KeywordQuery(ClientContext context) { }

    public string QueryText { get; set; } = "";
    public int StartRow { get; set; }
    public int RowLimit { get; set; } = 10;
    public bool TrimDuplicates { get; set; }
    public List<string> SelectProperties { get; } = new();
}

public static class KnownTableTypes
{
    public const string RelevantResults = "RelevantResults";
}

public class ResultTable
{
    internal ResultTable(List<IDictionary<string, object>> rows) { ResultRows = rows; }

    public string TableType => KnownTableTypes.RelevantResults;
    /// <summary>
    /// This counts only the returned page. The library's ResultTable also reports TotalRows for all
    /// matches, which this stub lacks.
    /// </summary>
    public int RowCount => ResultRows.Count();
    public IEnumerable<IDictionary<string, object>> ResultRows { get; }
}

public class ResultTableCollection : IEnumerable<ResultTable>
{
    private readonly ResultTable _table;

    internal ResultTableCollection(ResultTable table) { _table = table; }

    public IEnumerator<ResultTable> GetEnumerator() => new[] { _table }.AsEnumerable().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class SearchExecutor
{
    private readonly ClientContext _ctx;

    public SearchExecutor(ClientContext context) { _ctx = context; }

    /// <summary>The rows are filled when the context runs: the matching page, in path order.</summary>
    public ClientResult<ResultTableCollection> ExecuteQuery(KeywordQuery query)
    {
        var result = new ClientResult<ResultTableCollection>();
        var (text, start, limit) = (query.QueryText, query.StartRow, query.RowLimit);
        _ctx.Queue(() =>
        {
            var host = new Uri(_ctx.Url).Host.Replace("-admin.", ".", StringComparison.OrdinalIgnoreCase);
            // Matches are sorted by path, not by relevance, and TrimDuplicates and
            // SelectProperties are not read. Every row therefore carries the same fixed properties
            // whatever the query selects.
            var rows = _ctx.Data.AllWebs()
                .Where(w => ClientContext.Same(new Uri(w.Url).Host, host))
                .SelectMany(w => w.Lists.Where(l => l.IsLibrary && !l.Hidden).SelectMany(l => l.AllFiles()).Select(f => Row(w, f)))
                .Where(row => Matches(text, row))
                .OrderBy(row => (string)row["Path"], StringComparer.Ordinal)
                .Skip(start).Take(limit).ToList();
            result.Value = new ResultTableCollection(new ResultTable(rows));
        });
        return result;
    }

    private static IDictionary<string, object> Row(SiteData web, FileData file) => new Dictionary<string, object>
    {
        ["Title"] = Path.GetFileNameWithoutExtension(file.Name),
        ["Path"] = web.Host + file.ServerRelativeUrl,
        ["ParentLink"] = web.Host + file.Folder.ServerRelativeUrl,
        ["FileExtension"] = Path.GetExtension(file.Name).TrimStart('.').ToLowerInvariant(),
        ["Author"] = file.Author,
        ["ModifiedBy"] = file.ModifiedBy,
        ["Created"] = file.Created,
        ["LastModifiedTime"] = file.Modified,
        ["Write"] = file.Modified,
        ["Size"] = file.Size,
        ["UniqueId"] = file.UniqueId,
        ["ContentType"] = "Document",
    };

    /// <summary>
    /// The KQL the program builds: clauses joined by AND, a parenthesised group joined by OR;
    /// each clause Prop:value (a trailing * matches a prefix), Prop>=date or Prop&lt;=date.
    /// </summary>
    private static bool Matches(string kql, IDictionary<string, object> row) =>
        Regex.Split(kql, " AND ").All(clause =>
            clause.Trim().TrimStart('(').TrimEnd(')').Split(" OR ").Any(atom => MatchesAtom(atom.Trim(), row)));

    private static bool MatchesAtom(string atom, IDictionary<string, object> row)
    {
        var m = Regex.Match(atom, @"^(\w+)(:|>=|<=)(.*)$");
        if (!m.Success || !row.TryGetValue(m.Groups[1].Value, out var value)) return false;
        var expected = m.Groups[3].Value.Trim('"').Trim('{', '}');
        if (m.Groups[2].Value != ":")
        {
            var date = DateTime.Parse(expected, CultureInfo.InvariantCulture);
            var actual = ((DateTime)value).Date;
            return m.Groups[2].Value == ">=" ? actual >= date : actual <= date;
        }
        var text = value.ToString() ?? "";
        return expected.EndsWith('*')
            ? text.StartsWith(expected.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
            : string.Equals(text, expected, StringComparison.OrdinalIgnoreCase);
    }
}
