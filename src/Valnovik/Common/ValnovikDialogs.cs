namespace Valnovik.Common;

/// <summary>The product's message dialogs.</summary>
public static class ValnovikDialogs
{
    /// <summary>A modal note with a heading and a text.</summary>
    public static void Note(IWin32Window? owner, string title, string heading, string text, TaskDialogIcon icon) =>
        MessageBox.Show(owner, heading + "\n\n" + text, title, MessageBoxButtons.OK,
            icon == TaskDialogIcon.Error ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
}
