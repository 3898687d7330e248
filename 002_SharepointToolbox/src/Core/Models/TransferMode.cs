/*
 * Whether a transfer copies or moves; default(TransferMode) is Copy.
 */
namespace SharepointToolbox.Core.Models;

public enum TransferMode
{
    Copy,
    Move,
}
