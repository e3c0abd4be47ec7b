// Stand-in for the WinRT theme settings (Windows.UI.ViewManagement), which exist only on Windows.
namespace Windows.UI.ViewManagement;

public enum UIColorType
{
    Background,
}

/// <summary>The system's colours, from SystemColors.</summary>
public sealed class UISettings
{
    public Color GetColorValue(UIColorType type) => SystemColors.Window;
}
