using Windows.UI.ViewManagement;

namespace Valnovik.Common;

/// <summary>The system theme.</summary>
public static class ValnovikTheme
{
    /// <summary>Whether the system's background colour is dark.</summary>
    public static bool IsDark
    {
        get
        {
            var c = new UISettings().GetColorValue(UIColorType.Background);
            return c.R + c.G + c.B < 3 * 128;
        }
    }
}
