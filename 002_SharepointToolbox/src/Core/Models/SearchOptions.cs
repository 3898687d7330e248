/*
 * Search criteria for one site: extensions, a regex, date ranges, author, modifier, library and a
 * result cap.
 */
namespace SharepointToolbox.Core.Models;
public record SearchOptions(
    string[] Extensions,
    string? Regex,
    DateTime? CreatedAfter,
    DateTime? CreatedBefore,
    DateTime? ModifiedAfter,
    DateTime? ModifiedBefore,
    string? CreatedBy,
    string? ModifiedBy,
    string? Library,
    int MaxResults,
    string SiteUrl);
