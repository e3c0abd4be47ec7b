using System.ComponentModel;
using System.Diagnostics;
using Valnovik.Common;

namespace LanbeLia;

/// <summary>Opens links in the default browser.</summary>
internal static class Browser
{
    /// <summary>Hands the URI to the shell; a failure is shown as a note.</summary>
    public static void Open(string uri, IWin32Window owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            ValnovikDialogs.Note(owner, Program.Product.DisplayName, "The link could not be opened",
                uri + "\n\n" + e.Message, TaskDialogIcon.Warning);
        }
    }
}
