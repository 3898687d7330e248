using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SharepointToolbox.Views.Dialogs;

// Minimal one-line text prompt, e.g. FolderBrowserDialog's "new folder" name; built in code like
// RenameInputDialog (Views/Tabs/TemplatesView.RenameDialog.cs).
internal class InputDialog : Window
{
    private readonly TextBox _inputBox;

    public string ResponseText => _inputBox.Text;

    public InputDialog(string prompt, string defaultText)
    {
        Title = prompt.TrimEnd(':');
        Width = 360;
        Height = 140;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 6) });

        _inputBox = new TextBox { Text = defaultText };
        _inputBox.SelectAll();
        _inputBox.Focus();
        // Enter and Escape close the dialog even when focus is in the box.
        _inputBox.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter) { DialogResult = true; Close(); }
            if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        };
        panel.Children.Add(_inputBox);

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        var ok = new Button { Content = "OK", Width = 75, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        ok.Click += (s, e) => { DialogResult = true; Close(); };
        var cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true };
        cancel.Click += (s, e) => { DialogResult = false; Close(); };
        btnPanel.Children.Add(ok);
        btnPanel.Children.Add(cancel);
        panel.Children.Add(btnPanel);

        Content = panel;
    }
}
