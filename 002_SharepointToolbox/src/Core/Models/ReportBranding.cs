/*
 * Bundles two optional logos; either may be null.
 */
namespace SharepointToolbox.Core.Models;
public record ReportBranding(LogoData? MspLogo, LogoData? ClientLogo);
