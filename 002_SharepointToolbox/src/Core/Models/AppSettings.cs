/*
 * User settings with defaults: English, system theme, empty data folder, ownership off.
 */
namespace SharepointToolbox.Core.Models;

public class AppSettings
{
    public string Lang { get; set; } = "en";
    public string Theme { get; set; } = "System";
    public string DataFolder { get; set; } = string.Empty;
    public bool AutoTakeOwnership { get; set; }
}
