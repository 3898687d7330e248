/*
 * Runs the context's pending CSOM batch and, when a failure looks like throttling, waits with
 * doubling delays and retries up to five times, reporting each wait through the optional progress
 * sink.
 */
using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Core.Helpers;

/// <summary>
/// Provides a shared ExecuteQueryRetryAsync with exponential backoff for SharePoint CSOM throttling.
/// </summary>
public static class ExecuteQueryRetryHelper
{
    private const int MaxRetries = 5;

    public static async Task ExecuteQueryRetryAsync(
        this ClientContext ctx,
        IProgress<OperationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Once five retries have been used, the catch filter is false and the next throttle
        // exception propagates to the caller.
        var attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await ctx.ExecuteQueryAsync();
                return;
            }
            catch (Exception ex) when (IsThrottleException(ex) && attempt < MaxRetries)
            {
                attempt++;
                // Attempt 1 gives 2^1 × 5 = 10s; attempt 5 gives 2^5 × 5 = 160s.
                var delaySeconds = (int)Math.Pow(2, attempt) * 5; // 10s, 20s, 40s, 80s, 160s
                progress?.Report(OperationProgress.Indeterminate(
                    $"Throttled by SharePoint — retrying in {delaySeconds}s (attempt {attempt}/{MaxRetries})…"));
                // The delay takes the token, so cancelling during a wait throws instead of
                // retrying.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct);
            }
        }
    }

    internal static bool IsThrottleException(Exception ex)
    {
        var msg = ex.Message;
        // This judges only the message text, so any exception whose message contains "429", "503"
        // or "throttl" in any casing counts as throttling.
        return msg.Contains("429", StringComparison.Ordinal)
            || msg.Contains("503", StringComparison.Ordinal)
            || msg.Contains("throttl", StringComparison.OrdinalIgnoreCase);
    }
}
