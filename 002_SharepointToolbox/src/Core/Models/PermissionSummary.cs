namespace SharepointToolbox.Core.Models;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Aggregate view of a result set grouped by permission-risk bucket.
/// </summary>
/// <param name="Label">Human-readable label for the risk bucket (e.g. "High Risk").</param>
/// <param name="RiskLevel">The bucket this summary describes.</param>
/// <param name="Count">Number of entries whose <see cref="SimplifiedPermissionEntry.RiskLevel"/> matches.</param>
/// <param name="DistinctUsers">Distinct user-logins covered by the bucket (semicolon-separated
/// values in the entry's <c>UserLogins</c> field are flattened before counting).</param>
public record PermissionSummary(
    string Label,
    RiskLevel RiskLevel,
    int Count,
    int DistinctUsers
);

/// <summary>
/// Pure helper that groups a simplified permission list by <see cref="RiskLevel"/> and emits one
/// <see cref="PermissionSummary"/> per bucket, in enum order.
/// Buckets with no entries are still emitted with Count=0.
/// </summary>
public static class PermissionSummaryBuilder
{
    /// <summary>Display labels for each <see cref="RiskLevel"/> value.</summary>
    private static readonly Dictionary<RiskLevel, string> Labels = new()
    {
        [RiskLevel.High]     = "High Risk",
        [RiskLevel.Medium]   = "Medium Risk",
        [RiskLevel.Low]      = "Low Risk",
        [RiskLevel.ReadOnly] = "Read Only"
    };

    /// <summary>
    /// Builds one summary per <see cref="RiskLevel"/> value, in enum order.
    /// Empty input produces zero-count summaries.
    /// </summary>
    public static IReadOnlyList<PermissionSummary> Build(IEnumerable<SimplifiedPermissionEntry> entries)
    {
        // Materialised into a dictionary so each bucket is looked up once per level; input is
        // enumerated only here, so a lazy or one-shot sequence is safe.
        var grouped = entries
            .GroupBy(e => e.RiskLevel)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Output order follows the enum's declared values, not the input order, and always holds
        // one row per level.
        return Enum.GetValues<RiskLevel>()
            .Select(level =>
            {
                // Levels with no entries get an empty list, giving Count=0 and DistinctUsers=0
                // rather than a missing summary.
                var bucket = grouped.GetValueOrDefault(level, new List<SimplifiedPermissionEntry>());
                // Logins are split on ';', trimmed and compared case-insensitively: "a@x; A@x;b@x"
                // counts as 2 users. A null UserLogins would throw here.
                var distinctUsers = bucket
                    .SelectMany(e => e.UserLogins.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    .Select(u => u.Trim())
                    .Where(u => u.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                // Throws KeyNotFoundException if a RiskLevel value is added without a matching
                // entry in Labels.
                return new PermissionSummary(Labels[level], level, bucket.Count, distinctUsers);
            })
            .ToList();
    }
}
