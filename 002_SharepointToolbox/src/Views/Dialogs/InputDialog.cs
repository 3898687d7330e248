using SharepointToolbox.Views.Tabs;

namespace SharepointToolbox.Views.Dialogs;

// One-line text prompt, e.g. FolderBrowserDialog's "new folder" name: the rename dialog's prompt
// (Views/Tabs/TemplatesView.RenameDialog.cs) with its own title and text.
internal class InputDialog : RenameInputDialog
{
    public InputDialog(string prompt, string defaultText)
        : base(prompt.TrimEnd(':'), prompt, defaultText) { }

    public string ResponseText => InputText;
}
