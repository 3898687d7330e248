namespace SharepointToolbox.Services.Export;

/// <summary>
/// Selects how an HTML report is split.
/// <list type="bullet">
///   <item><description><see cref="Single"/> — one document, one dataset (default).</description></item>
///   <item><description><see cref="BySite"/> — split per site.</description></item>
///   <item><description><see cref="ByUser"/> — split per user.</description></item>
/// </list>
/// </summary>
public enum ReportSplitMode
{
    /// <summary>Single dataset (default).</summary>
    Single = 0,

    /// <summary>Split per site.</summary>
    BySite = 1,

    /// <summary>Split per user.</summary>
    ByUser = 2,
}
