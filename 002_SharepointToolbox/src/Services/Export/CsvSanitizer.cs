namespace SharepointToolbox.Services.Export;

/// <summary>
/// Defends against CSV formula injection (CWE-1236) in SharePoint-sourced cell values.
/// Spreadsheet applications execute a value starting with <c>=</c>, <c>+</c>, <c>-</c> or <c>@</c>
/// as a formula. The neutralization prepends a single quote so the value is shown as text.
/// </summary>
internal static class CsvSanitizer
{
    /// <summary>
    /// Wraps and escapes a value for use as a quoted CSV cell. Embedded double-quote characters
    /// are doubled per RFC 4180 §2.7. Leading formula characters are prepended with <c>'</c> to
    /// block execution while preserving the visible value.
    /// </summary>
    public static string Escape(string? value)
    {
        // Null and empty both become an empty quoted cell, so a column is never dropped.
        if (string.IsNullOrEmpty(value)) return "\"\"";
        // The prefix is added before quote doubling; the apostrophe itself needs no escaping.
        // Example: =1+"a" becomes "'=1+""a""".
        var neutralized = NeutralizeFormulaPrefix(value).Replace("\"", "\"\"");
        return $"\"{neutralized}\"";
    }

    /// <summary>
    /// Unquoted form that is quoted only when the value carries commas, quotes or newlines
    /// (RFC 4180 §2.6). Formula-leading characters are neutralized as in <see cref="Escape"/>.
    /// </summary>
    public static string EscapeMinimal(string? value)
    {
        // Null and empty become an empty unquoted field, not "".
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var neutralized = NeutralizeFormulaPrefix(value);
        // Checked after neutralizing so the added apostrophe is part of the quoted value.
        if (neutralized.Contains(',') ||
            neutralized.Contains('"') ||
            neutralized.Contains('\n') ||
            neutralized.Contains('\r'))
        {
            return $"\"{neutralized.Replace("\"", "\"\"")}\"";
        }
        return neutralized;
    }

    private static string NeutralizeFormulaPrefix(string value)
    {
        if (value.Length == 0) return value;
        var c = value[0];
        // Tab and carriage return are also treated as formula prefixes, because some spreadsheet
        // apps strip them before evaluating. Example: "-5" becomes "'-5", so negative numbers are
        // exported as text.
        return c is '=' or '+' or '-' or '@' or '\t' or '\r' ? "'" + value : value;
    }
}
