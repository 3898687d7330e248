using CommunityToolkit.Mvvm.Messaging.Messages;

namespace SharepointToolbox.Core.Messages;

/// <summary>
/// Fired by App.xaml.cs after a successful LanguageManager.ChangeLanguage call.
/// All subscribed ViewModels re-resolve localized strings from the active Strings.* culture.
/// </summary>
public sealed class LanguageChangedMessage : ValueChangedMessage<string>
{
    /// <summary>
    /// The payload is the culture code string handed to the base message, carried unchanged to
    /// every subscriber.
    /// </summary>
    public LanguageChangedMessage(string cultureCode) : base(cultureCode) { }
}
