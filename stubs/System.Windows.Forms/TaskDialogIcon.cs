// Stand-in for TaskDialogIcon, which .NET's Windows Forms has and Mono's lacks.
namespace System.Windows.Forms;

/// <summary>The icon of a task dialog: Error or Warning.</summary>
public sealed class TaskDialogIcon
{
    public static TaskDialogIcon Error { get; } = new();

    public static TaskDialogIcon Warning { get; } = new();
}
