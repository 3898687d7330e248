using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Helpers;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Resolves a system-group classification to a concrete <see cref="SystemGroupTarget"/>.
/// </summary>
public interface ISystemGroupTargetResolver
{
    /// <summary>
    /// Resolve a classification + loaded ClientContext into a usable target.
    /// </summary>
    /// <param name="ctx">Authenticated site-level ClientContext.</param>
    /// <param name="classification">Classification to resolve.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<SystemGroupTarget> ResolveAsync(
        ClientContext ctx,
        SystemGroupClassification classification,
        CancellationToken ct);
}
