using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>Search SharePoint files by name with optional size/date filters.</summary>
public interface ISearchService
{
    /// <summary>
    /// Searches the site's files matching the given options.
    /// </summary>
    /// <param name="ctx">Authenticated site-level ClientContext.</param>
    /// <param name="options">Search parameters.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<IReadOnlyList<SearchResult>> SearchFilesAsync(
        ClientContext ctx,
        SearchOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);
}
