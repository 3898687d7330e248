using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using SharepointToolbox.Core.Models;
using SharepointToolbox.Localization;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Generic CSV exporter for bulk operation results. The item type T's public properties are
/// written as columns, followed by "Error" and "Timestamp".
/// Quoting and formula-injection escaping are handled by CsvHelper.
/// </summary>
public class BulkResultCsvExportService
{
    /// <summary>
    /// Escape mode makes CsvHelper prefix formula-leading cells so spreadsheets show them as text;
    /// invariant culture keeps numbers and dates the same on every machine.
    /// </summary>
    private static readonly CsvConfiguration CsvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
    {
        InjectionOptions = InjectionOptions.Escape
    };

    /// <summary>
    /// Builds a CSV string from the given failed items. Item type T must be a DTO with simple
    /// string/primitive properties. Successful items are skipped.
    /// </summary>
    public string BuildFailedItemsCsv<T>(IReadOnlyList<BulkItemResult<T>> failedItems)
    {
        var loc = TranslationSource.Instance;
        using var sw = new StringWriter();
        using var csv = new CsvHelper.CsvWriter(sw, CsvConfig);

        // The header comes from T's public members, so renaming a property renames its column. A
        // plain string item (a folder or file path) has no members and becomes one Path column.
        if (typeof(T) == typeof(string)) csv.WriteField(loc["report.col.path"]);
        else csv.WriteHeader<T>();
        csv.WriteField(loc["report.col.error"]);
        csv.WriteField(loc["report.col.timestamp"]);
        csv.NextRecord();

        // Successful results are filtered here even when the caller passes a mixed list.
        foreach (var result in failedItems.Where(r => !r.IsSuccess))
        {
            if (result.Item is string path) csv.WriteField(path);
            else csv.WriteRecord(result.Item);
            csv.WriteField(result.ErrorMessage);
            // Round-trip "o" format keeps the full timestamp and offset regardless of culture.
            csv.WriteField(result.Timestamp.ToString("o"));
            csv.NextRecord();
        }

        return sw.ToString();
    }

    /// <summary>
    /// Writes the failed items CSV to disk. Convenience wrapper over BuildFailedItemsCsv for
    /// callers that already hold the full result set.
    /// </summary>
    public async Task WriteFailedItemsCsvAsync<T>(
        IReadOnlyList<BulkItemResult<T>> failedItems,
        string filePath,
        CancellationToken ct)
    {
        var csv = BuildFailedItemsCsv(failedItems);
        await ExportFileWriter.WriteCsvAsync(filePath, csv, ct);
    }
}
