using CommunityToolkit.Mvvm.Messaging.Messages;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Core.Messages;

/// <summary>
/// Fired when the global progress indicator or Log panel needs refreshing.
/// MainWindowViewModel uses this to update the status bar; any panel can also subscribe.
/// </summary>
public sealed class ProgressUpdatedMessage : ValueChangedMessage<OperationProgress>
{
    /// <summary>
    /// One message per report; the status bar shows whatever progress snapshot arrived last.
    /// </summary>
    public ProgressUpdatedMessage(OperationProgress progress) : base(progress) { }
}
