/*
 * Turns search results into CSV text. BuildCsv writes one translated header row and then one row
 * per result. WriteAsync builds that text and passes it to ExportFileWriter.WriteCsvAsync.
 */
using System.Text;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

public class SearchCsvExportService
{
    public string BuildCsv(IReadOnlyList<SearchResult> results)
    {
        var tr = TranslationSource.Instance;
        var sb = new StringBuilder();
        // The header's eight columns must stay in the same order as the eight values joined for
        // each result row below.
        sb.AppendLine($"{tr["report.col.file_name"]},{tr["report.col.extension"]},{tr["report.col.path"]},{tr["report.col.created"]},{tr["report.col.created_by"]},{tr["report.col.modified"]},{tr["report.col.modified_by"]},{tr["report.col.size_bytes"]}");
        foreach (var r in results)
        {
            // The name column uses the file name taken from Path, falling back to Title when that
            // is empty (for example, a path ending in a slash). A missing date leaves its field
            // empty.
            sb.AppendLine(string.Join(",",
                Csv(IfEmpty(System.IO.Path.GetFileName(r.Path), r.Title)),
                Csv(r.FileExtension),
                Csv(r.Path),
                r.Created.HasValue ? Csv(r.Created.Value.ToString("yyyy-MM-dd")) : string.Empty,
                Csv(r.Author),
                r.LastModified.HasValue ? Csv(r.LastModified.Value.ToString("yyyy-MM-dd")) : string.Empty,
                Csv(r.ModifiedBy),
                r.SizeBytes.ToString()));
        }
        return sb.ToString();
    }

    public async Task WriteAsync(
        IReadOnlyList<SearchResult> results,
        string filePath,
        CancellationToken ct)
    {
        var csv = BuildCsv(results);
        await ExportFileWriter.WriteCsvAsync(filePath, csv, ct);
    }

    private static string Csv(string value) => CsvSanitizer.EscapeMinimal(value);

    /// <summary>
    /// Only null or empty counts as empty here, so a whitespace-only file name is kept and Title is
    /// not used.
    /// </summary>
    private static string IfEmpty(string value, string fallback = "") =>
        string.IsNullOrEmpty(value) ? fallback : value;
}
