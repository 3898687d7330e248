/*
 * Small help control that shows a title and body text. Clicking its button opens the popup, and
 * clicking again closes it. Both texts are dependency properties that default to empty strings, so
 * they can be bound or set in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SharepointToolbox.Views.Common;

public partial class InfoButton : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(InfoButton),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty BodyProperty =
        DependencyProperty.Register(nameof(Body), typeof(string), typeof(InfoButton),
            new PropertyMetadata(string.Empty));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Body
    {
        get => (string)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public InfoButton()
    {
        InitializeComponent();
    }

    private void Btn_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the current state, so the same button both opens and closes the popup.
        InfoPopup.IsOpen = !InfoPopup.IsOpen;
    }
}
