using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Service for deleting old file versions from SharePoint document libraries.
/// </summary>
public interface IVersionCleanupService
{
    /// <summary>
    /// Deletes old file versions based on the specified cleanup options.
    /// </summary>
    /// <param name="ctx">Site-level ClientContext for the target site.</param>
    /// <param name="options">Cleanup configuration and scope.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token for cooperative cancellation.</param>
    /// <returns>Per-file cleanup results.</returns>
    Task<IReadOnlyList<VersionCleanupResult>> DeleteOldVersionsAsync(
        ClientContext ctx,
        VersionCleanupOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);

    /// <summary>
    /// Lists the document libraries on the specified site.
    /// </summary>
    /// <param name="ctx">Site-level ClientContext for the target site.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>List of library titles.</returns>
    Task<IReadOnlyList<string>> ListLibraryTitlesAsync(
        ClientContext ctx,
        CancellationToken ct);
}
