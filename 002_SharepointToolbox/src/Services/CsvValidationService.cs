/*
 * Reads a CSV stream into typed rows with CsvHelper, then applies rules specific to each row type.
 * ParseAndValidate<T> turns each data row into a CsvValidationRow that holds either the mapped
 * record or the raw text with a parse error. The three public wrappers call it and then append
 * rule errors from the matching private validator to rows that parsed. Errors are collected rather
 * than thrown, so the caller gets one entry per data row, in file order.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CsvHelper;
using CsvHelper.Configuration;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

public class CsvValidationService : ICsvValidationService
{
    private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    public List<CsvValidationRow<T>> ParseAndValidate<T>(Stream csvStream) where T : class
    {
        // Disposing the reader also disposes the caller's stream, so the stream can't be reused
        // after this call. A byte order mark, if present, overrides the UTF-8 default.
        using var reader = new StreamReader(csvStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // Missing columns and header mismatches are tolerated instead of throwing, the delimiter
        // is detected from the data, and fields are trimmed of surrounding spaces.
        using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            HeaderValidated = null,
            DetectDelimiter = true,
            TrimOptions = TrimOptions.Trim
        });

        var results = new List<CsvValidationRow<T>>();
        // The first row is consumed as the header, so GetRecord maps later rows by column name.
        csv.Read();
        csv.ReadHeader();

        while (csv.Read())
        {
            try
            {
                // A row that fails conversion is caught below and recorded with its raw text, so
                // one bad row doesn't stop the rest from being read.
                var record = csv.GetRecord<T>();
                if (record is null)
                {
                    results.Add(CsvValidationRow<T>.ParseError(
                        csv.Context.Parser?.RawRecord ?? string.Empty,
                        "Failed to parse row"));
                    continue;
                }

                results.Add(new CsvValidationRow<T>(record, new List<string>()));
            }
            catch (Exception ex)
            {
                results.Add(CsvValidationRow<T>.ParseError(
                    csv.Context.Parser?.RawRecord ?? string.Empty,
                    ex.Message));
            }
        }

        return results;
    }

    public List<CsvValidationRow<BulkMemberRow>> ParseAndValidateMembers(Stream csvStream)
    {
        var results = ParseAndValidate<BulkMemberRow>(csvStream);

        // Rule errors are appended to each row that parsed; rows already holding a parse error are
        // left as they are.
        foreach (var row in results.Where(r => r.IsValid && r.Record is not null))
        {
            row.Errors.AddRange(ValidateMemberRow(row.Record!));
        }

        return results;
    }

    public List<CsvValidationRow<BulkSiteRow>> ParseAndValidateSites(Stream csvStream)
    {
        var results = ParseAndValidate<BulkSiteRow>(csvStream);

        foreach (var row in results.Where(r => r.IsValid && r.Record is not null))
        {
            row.Errors.AddRange(ValidateSiteRow(row.Record!));
        }

        return results;
    }

    public List<CsvValidationRow<FolderStructureRow>> ParseAndValidateFolders(Stream csvStream)
    {
        var results = ParseAndValidate<FolderStructureRow>(csvStream);

        foreach (var row in results.Where(r => r.IsValid && r.Record is not null))
        {
            row.Errors.AddRange(ValidateFolderRow(row.Record!));
        }

        return results;
    }

    private static List<string> ValidateMemberRow(BulkMemberRow row)
    {
        var errors = new List<string>();

        // A blank email and a malformed email get separate messages; the address is trimmed only
        // for the pattern check, and the message shows the value as given.
        if (string.IsNullOrWhiteSpace(row.Email))
        {
            errors.Add("Email is required");
        }
        else if (!EmailRegex.IsMatch(row.Email.Trim()))
        {
            errors.Add($"Invalid email format: {row.Email}");
        }

        if (string.IsNullOrWhiteSpace(row.GroupName) && string.IsNullOrWhiteSpace(row.GroupUrl))
        {
            errors.Add("GroupName or GroupUrl is required");
        }

        // Role is optional; when present it must be Member or Owner in any letter case, so "owner"
        // passes and "Admin" adds an error.
        if (!string.IsNullOrWhiteSpace(row.Role) &&
            !row.Role.Equals("Member", StringComparison.OrdinalIgnoreCase) &&
            !row.Role.Equals("Owner", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Role must be 'Member' or 'Owner', got: {row.Role}");
        }

        return errors;
    }

    private static List<string> ValidateSiteRow(BulkSiteRow row)
    {
        var errors = new List<string>();

        // Each failed rule adds its own message rather than stopping at the first: a row with Type
        // "team" and blank Owners and Alias gets two errors.
        if (string.IsNullOrWhiteSpace(row.Name))
            errors.Add("Name is required");

        if (string.IsNullOrWhiteSpace(row.Type))
            errors.Add("Type is required");
        else if (!row.Type.Equals("Team", StringComparison.OrdinalIgnoreCase) &&
                 !row.Type.Equals("Communication", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Type must be 'Team' or 'Communication', got: {row.Type}");
        }

        if (row.Type.Equals("Team", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(row.Owners))
        {
            errors.Add("Team sites require at least one owner");
        }

        if (row.Type.Equals("Team", StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(row.Alias))
        {
            errors.Add("Team sites require an alias");
        }

        return errors;
    }

    private static List<string> ValidateFolderRow(FolderStructureRow row)
    {
        var errors = new List<string>();

        // Only the first folder level is checked here.
        if (string.IsNullOrWhiteSpace(row.Level1))
            errors.Add("Level1 is required (root folder)");

        return errors;
    }
}
