using System.Threading;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Sequential progress-aware loop helper for bulk operations.
/// Iterates over a typed item list, invokes the caller's per-item delegate,
/// and reports <see cref="OperationProgress"/> after each item.
/// Per-item exceptions are captured as failed results rather than aborting the batch.
/// </summary>
public static class BulkOperationRunner
{
    /// <summary>
    /// Runs a per-item delegate over <paramref name="items"/> sequentially (or with a limited
    /// number of concurrent workers), reporting one progress update per item.
    /// Item-level failures are captured as failed <see cref="BulkItemResult{TItem}"/> entries;
    /// cancellation rethrows <see cref="OperationCanceledException"/> so callers can distinguish
    /// a user-requested stop from an unexpected failure.
    /// </summary>
    /// <typeparam name="TItem">Row type being processed.</typeparam>
    /// <param name="items">Typed input rows.</param>
    /// <param name="processItem">
    /// Per-item delegate: receives the item, its zero-based index, and a cancellation token.
    /// Should throw on unrecoverable per-item failure; success is assumed on normal return.
    /// </param>
    /// <param name="progress">IProgress sink — one report per item.</param>
    /// <param name="ct">Cancellation token forwarded to <paramref name="processItem"/>.</param>
    /// <param name="maxConcurrency">
    /// Maximum number of concurrent workers. Default <c>1</c> preserves the original
    /// sequential behaviour. SharePoint callers should keep the default because
    /// <c>ClientContext</c> is not thread-safe for concurrent operations on the same instance.
    /// </param>
    public static async Task<BulkOperationSummary<TItem>> RunAsync<TItem>(
        IReadOnlyList<TItem> items,
        Func<TItem, int, CancellationToken, Task> processItem,
        IProgress<OperationProgress> progress,
        CancellationToken ct,
        int maxConcurrency = 1)
    {
        // An empty list reports 0/0 and returns an empty summary without ever calling the
        // delegate.
        if (items.Count == 0)
        {
            progress.Report(new OperationProgress(0, 0, "Nothing to do.", IsIndeterminate: false));
            return new BulkOperationSummary<TItem>(Array.Empty<BulkItemResult<TItem>>());
        }

        // This report goes out before any item runs, so the total is shown right away.
        progress.Report(new OperationProgress(0, items.Count, $"Processing 1/{items.Count}...", IsIndeterminate: false));
        // Results are stored by input index, so each worker writes only its own slot. The summary
        // keeps input order whatever order items finish in.
        var results = new BulkItemResult<TItem>[items.Count];
        var completed = 0;

        if (maxConcurrency <= 1)
        {
            // Fully sequential path — no semaphore overhead.
            for (var i = 0; i < items.Count; i++)
            {
                // Checked between items, so a stop takes effect before the next item starts. The
                // exception escapes and no summary is returned.
                ct.ThrowIfCancellationRequested();
                await ProcessItemAsync(i, ct);
            }
        }
        else
        {
            // Concurrent path: bounded parallelism via Parallel.ForEachAsync.
            // ExecuteQueryRetryHelper is the throttle safety net.
            // ClientContext is not thread-safe for simultaneous operations on the same instance —
            // callers that pass maxConcurrency > 1 must use separate contexts per worker.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = maxConcurrency,
                CancellationToken = ct
            };
            // Cancelling through ParallelOptions makes ForEachAsync throw
            // OperationCanceledException, the same as the sequential path.
            await Parallel.ForEachAsync(Enumerable.Range(0, items.Count), options, async (i, token) =>
                await ProcessItemAsync(i, token));
        }

        progress.Report(new OperationProgress(items.Count, items.Count, "Complete.", IsIndeterminate: false));
        return new BulkOperationSummary<TItem>(results);

        async Task ProcessItemAsync(int i, CancellationToken token)
        {
            try
            {
                await processItem(items[i], i, token);
                results[i] = BulkItemResult<TItem>.Success(items[i]);
            }
            catch (OperationCanceledException)
            {
                throw; // propagate to caller — user-requested stop, not a per-item failure
            }
            catch (Exception ex)
            {
                results[i] = BulkItemResult<TItem>.Failed(items[i], ex.Message);
            }
            finally
            {
                // Interlocked is needed because concurrent workers can finish at the same moment.
                // Running in finally means failed items count too: with 3 items where the second
                // fails, reports still go 1/3, 2/3, 3/3.
                var done = Interlocked.Increment(ref completed);
                progress.Report(new OperationProgress(done, items.Count, $"Processed {done}/{items.Count}", IsIndeterminate: false));
            }
        }
    }
}
