/*
 * Result types for bulk operations. Each item's outcome is wrapped in a BulkItemResult made by
 * Success or Failed, and BulkOperationSummary aggregates the list as given. Counts and FailedItems
 * are recomputed on every read, so each access walks the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CsvHelper.Configuration.Attributes;

namespace SharepointToolbox.Core.Models;

// ---------------------------------------------------------------------------
// Result wrappers
// ---------------------------------------------------------------------------

/// <summary>Per-item result from a bulk operation.</summary>
public class BulkItemResult<T>
{
    public T? Item { get; }
    public bool IsSuccess { get; }
    public string? ErrorMessage { get; }
    public DateTime Timestamp { get; }

    private BulkItemResult(T item, bool success, string? error)
    {
        Item = item;
        IsSuccess = success;
        ErrorMessage = error;
        // Taken in UTC when the factory method runs.
        Timestamp = DateTime.UtcNow;
    }

    public static BulkItemResult<T> Success(T item) => new(item, true, null);
    public static BulkItemResult<T> Failed(T item, string error) => new(item, false, error);
}

/// <summary>Aggregate result for a completed bulk operation.</summary>
public class BulkOperationSummary<T>
{
    public IReadOnlyList<BulkItemResult<T>> Results { get; }
    public int TotalCount => Results.Count;
    public int SuccessCount => Results.Count(r => r.IsSuccess);
    public int FailedCount => Results.Count(r => !r.IsSuccess);
    /// <summary>
    /// Example: three results with one failure give TotalCount 3, SuccessCount 2, FailedCount 1 and
    /// HasFailures true.
    /// </summary>
    public bool HasFailures => FailedCount > 0;
    public IReadOnlyList<BulkItemResult<T>> FailedItems => Results.Where(r => !r.IsSuccess).ToList();

    public BulkOperationSummary(IReadOnlyList<BulkItemResult<T>> results)
    {
        Results = results;
    }
}
