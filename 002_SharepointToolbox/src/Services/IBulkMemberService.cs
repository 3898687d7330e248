using Microsoft.SharePoint.Client;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Services;

/// <summary>
/// Bulk addition of members, driven row by row.
/// </summary>
public interface IBulkMemberService
{
    /// <summary>
    /// Adds the members described by each row. The outcome per row is
    /// returned in a BulkOperationSummary. The caller cancels via ct.
    /// </summary>
    Task<BulkOperationSummary<BulkMemberRow>> AddMembersAsync(
        ClientContext ctx,
        string clientId,
        IReadOnlyList<BulkMemberRow> rows,
        IProgress<OperationProgress> progress,
        CancellationToken ct);
}
