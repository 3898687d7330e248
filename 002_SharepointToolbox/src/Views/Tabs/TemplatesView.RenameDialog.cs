/*
 * Builds a small modal prompt in code: a label, a text box prefilled with a name, and OK and
 * Cancel buttons. Callers open it with ShowDialog, treat a true result as accept and then read
 * InputText. Enter and Escape in the box act like OK and Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SharepointToolbox.Views.Tabs;

// Minimal dialog for renaming a template in TemplatesView.
internal class RenameInputDialog : Window
{
    private readonly TextBox _inputBox;

    /// <summary>
    /// Reads the box live, so it returns whatever was typed, even after Cancel; callers must check
    /// the dialog result first.
    /// </summary>
    public string InputText => _inputBox.Text;

    /// <summary>
    /// Fixed title and prompt for renaming a template; the protected overload lets a subclass reuse
    /// the same layout.
    /// </summary>
    public RenameInputDialog(string currentName)
        : this("Rename Template", "Enter new template name:", currentName) { }

    /// <summary>
    /// The same one-line prompt with another title and text (see InputDialog).
    /// </summary>
    protected RenameInputDialog(string title, string prompt, string currentName)
    {
        Title = title;
        Width = 360;
        Height = 140;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new TextBlock
        {
            Text = prompt,
            Margin = new Thickness(0, 0, 0, 6)
        });

        _inputBox = new TextBox { Text = currentName };
        // Selecting the whole prefilled name lets the first keystroke replace it.
        _inputBox.SelectAll();
        _inputBox.Focus();
        _inputBox.KeyDown += (s, e) =>
        {
            // Setting DialogResult works only on a window opened with ShowDialog, and it already
            // closes that window.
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
        // IsDefault lets Enter trigger OK even when focus is on a button rather than the box.
        var ok = new Button { Content = "OK", Width = 75, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        ok.Click += (s, e) => { DialogResult = true; Close(); };
        // IsCancel lets Escape trigger this button when focus is outside the text box.
        var cancel = new Button { Content = "Cancel", Width = 75, IsCancel = true };
        cancel.Click += (s, e) => { DialogResult = false; Close(); };
        btnPanel.Children.Add(ok);
        btnPanel.Children.Add(cancel);
        panel.Children.Add(btnPanel);

        Content = panel;
    }
}
