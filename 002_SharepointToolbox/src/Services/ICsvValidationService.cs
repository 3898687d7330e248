using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Service for parsing and validating CSV files for bulk operations.
/// </summary>
public interface ICsvValidationService
{
    /// <summary>
    /// Parses a CsvHelper stream into <see cref="CsvValidationRow{T}"/> records.
    /// </summary>
    /// <typeparam name="T">CSV row type (e.g. <see cref="BulkMemberRow"/>).</typeparam>
    /// <param name="csvStream">Open, readable stream positioned at the start.</param>
    List<CsvValidationRow<T>> ParseAndValidate<T>(Stream csvStream) where T : class;

    /// <summary>Parses and validates a members CSV stream into typed rows.</summary>
    List<CsvValidationRow<BulkMemberRow>> ParseAndValidateMembers(Stream csvStream);

    /// <summary>Parses and validates a sites CSV stream into typed rows.</summary>
    List<CsvValidationRow<BulkSiteRow>> ParseAndValidateSites(Stream csvStream);

    /// <summary>Parses and validates a folders CSV stream into typed rows.</summary>
    List<CsvValidationRow<FolderStructureRow>> ParseAndValidateFolders(Stream csvStream);
}
