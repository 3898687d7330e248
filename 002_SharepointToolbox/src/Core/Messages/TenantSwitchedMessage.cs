using CommunityToolkit.Mvvm.Messaging.Messages;
using SharepointToolbox.Core.Models;

namespace SharepointToolbox.Core.Messages;

/// <summary>
/// Fired by TenantSwitcherViewModel when the active tenant profile changes.
/// Feature panel ViewModels subscribe and clear their state when this fires.
/// </summary>
public sealed class TenantSwitchedMessage : ValueChangedMessage<TenantProfile>
{
    /// <summary>
    /// The payload is the newly active profile, so subscribers can reset without looking it up.
    /// </summary>
    public TenantSwitchedMessage(TenantProfile profile) : base(profile) { }
}
