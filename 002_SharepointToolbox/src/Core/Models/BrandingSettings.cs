/*
 * Holds an optional logo; MspLogo stays null until one is set.
 */
namespace SharepointToolbox.Core.Models;

public class BrandingSettings
{
    public LogoData? MspLogo { get; set; }
}
