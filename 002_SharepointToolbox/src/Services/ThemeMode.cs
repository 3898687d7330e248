namespace SharepointToolbox.Services;

/// <summary>Application color theme.</summary>
public enum ThemeMode
{
    /// <summary>
    /// Explicit values fix each member's number, so reordering keeps saved theme settings
    /// meaningful.
    /// </summary>
    System = 0,
    Light = 1,
    Dark = 2,
}
