namespace LanbeLia;

/// <summary>The window icon: the system's application icon, in place of the missing art.</summary>
internal static class AppIcon
{
    public static Icon ForWindow() => SystemIcons.Application;
}
