using Microsoft.SharePoint.Client;

namespace SharepointToolbox.Core.Helpers;

/// <summary>
/// First round trip of a context before a service reads from it.
/// </summary>
public static class ClientAppIdentityHelper
{
    /// <summary>
    /// Sends the context's first request, which is where the signed-in client app is accepted or
    /// refused by the site (access denied and missing sites throw here), and loads the web's URL so
    /// the caller can read <c>ctx.Web.Url</c> right after. Throttling is retried as elsewhere.
    /// </summary>
    public static async Task EnsureClientAppIdentityAsync(this ClientContext ctx, CancellationToken ct)
    {
        ctx.Load(ctx.Web, w => w.Url);
        await ctx.ExecuteQueryRetryAsync(null, ct);
    }
}
