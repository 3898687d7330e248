using System.Text;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services.Export;

/// <summary>
/// Produces inline HTML fragments that embed MSP and Client logos as base64 data URIs.
/// Logos are read from <see cref="ReportBranding"/>.
/// </summary>
internal static class BrandingHtmlHelper
{
    /// <summary>
    /// Build the flexbox header block containing both logos. Returns an empty string when
    /// branding is null or both logos are null, so callers can unconditionally splice the
    /// result without producing an empty <c>&lt;img src=""&gt;</c> element.
    /// </summary>
    /// <param name="branding">Loaded logos. Only <c>MspLogo</c> and <c>ClientLogo</c> are read by this helper.</param>
    /// <returns>An HTML fragment string, or <see cref="string.Empty"/> when there is nothing to render.</returns>
    public static string BuildBrandingHeader(ReportBranding? branding)
    {
        // Null branding or no logos yields an empty string so callers can splice the result
        // without checks.
        if (branding is null)
        {
            return string.Empty;
        }

        var msp = branding.MspLogo;
        var client = branding.ClientLogo;
        if (msp is null && client is null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("<div style=\"display:flex;gap:16px;align-items:center;padding:12px 24px 0;\">");

        if (msp is not null)
        {
            // MimeType and Base64 go into the attribute unescaped, so they must not contain
            // quotes.
            sb.AppendLine($"  <img src=\"data:{msp.MimeType};base64,{msp.Base64}\" alt=\"\" style=\"max-height:60px;max-width:200px;object-fit:contain;\">");
        }

        if (msp is not null && client is not null)
        {
            // The flexible spacer appears only between two logos, pushing the client logo to the
            // far right; a single logo stays left-aligned.
            sb.AppendLine("  <div style=\"flex:1\"></div>");
        }

        if (client is not null)
        {
            sb.AppendLine($"  <img src=\"data:{client.MimeType};base64,{client.Base64}\" alt=\"\" style=\"max-height:60px;max-width:200px;object-fit:contain;\">");
        }

        sb.AppendLine("</div>");
        return sb.ToString();
    }
}
