/*
 * Immutable progress report giving a current count out of a total, with a message.
 */
namespace SharepointToolbox.Core.Models;

public record OperationProgress(int Current, int Total, string Message, bool IsIndeterminate = false)
{
    /// <summary>
    /// Current and Total are both zero here, so the flag, not their ratio, marks progress as
    /// unknown.
    /// </summary>
    public static OperationProgress Indeterminate(string message) => new(0, 0, message, IsIndeterminate: true);
}
