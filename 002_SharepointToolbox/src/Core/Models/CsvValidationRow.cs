namespace SharepointToolbox.Core.Models;

/// <summary>
/// Row result of CSV validation -- pairs each parsed record with its validation errors.
/// </summary>
/// <typeparam name="T">Parsed CSV record type.</typeparam>
public class CsvValidationRow<T>
{
    public T Record { get; }
    /// <summary>
    /// A row counts as valid only while Errors is empty, so adding an error later flips it.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    public List<string> Errors { get; }
    public string RawRecord { get; }

    public CsvValidationRow(T record, List<string> errors)
    {
        Record = record;
        Errors = errors;
    }

    /// <summary>
    /// Used when a row could not be parsed; Record is left at default and RawRecord keeps the
    /// source text for reporting.
    /// </summary>
    private CsvValidationRow(string rawRecord, string parseError)
    {
        Record = default!;
        RawRecord = rawRecord;
        Errors = new List<string> { parseError };
    }

    public static CsvValidationRow<T> ParseError(string rawRecord, string error)
        => new(rawRecord ?? string.Empty, error);
}
