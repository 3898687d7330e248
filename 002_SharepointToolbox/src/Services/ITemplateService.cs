using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Service for capturing a SharePoint site's customizable settings as a portable template
/// and applying that template onto a target site.
/// </summary>
public interface ITemplateService
{
    /// <summary>
    /// Captures selected settings from a live site.
    /// </summary>
    /// <param name="ctx">Authenticated ClientContext pointing at the site to capture.</param>
    /// <param name="options">Which sections to capture.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The captured <see cref="SiteTemplate"/>.</returns>
    Task<SiteTemplate> CaptureTemplateAsync(
        ClientContext ctx,
        SiteTemplateOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);

    /// <summary>
    /// Applies a previously-captured template onto a target site, using
    /// the supplied admin context.
    /// </summary>
    /// <param name="adminCtx">Admin ClientContext for the target site.</param>
    /// <param name="template">Template to apply.</param>
    /// <param name="newSiteTitle">New site title.</param>
    /// <param name="newSiteAlias">New site alias.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<string> ApplyTemplateAsync(
        ClientContext adminCtx,
        SiteTemplate template,
        string newSiteTitle,
        string newSiteAlias,
        IProgress<OperationProgress>? progress,
        CancellationToken ct);
}
