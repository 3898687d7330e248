namespace SharepointToolbox.Services.Export;

/// <summary>
/// Layout mode for split HTML report output.
/// </summary>
public enum HtmlSplitLayout
{
    /// <summary>Each split value is written as a separate output (default).</summary>
    SeparateFiles = 0,

    /// <summary>All split values are written into a single tabbed document.</summary>
    SingleTabbed = 1,
}
