namespace Valnovik.Common;

/// <summary>The direction a text reads in.</summary>
public enum TextFlow
{
    LeftToRight,
    RightToLeft,
    Neutral,
}

/// <summary>Right-to-left script detection.</summary>
public static class TextDirection
{
    /// <summary>Hebrew, Arabic, Syriac, Thaana, NKo and the Hebrew and Arabic presentation forms.</summary>
    public static bool IsRightToLeftScript(char c) =>
        c is (>= '\u0590' and <= '\u08FF') or (>= '\uFB1D' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFC');

    /// <summary>The flow of the first letter; Neutral where there is none.</summary>
    public static TextFlow FirstStrong(string text)
    {
        foreach (char c in text)
        {
            if (char.IsLetter(c))
            {
                return IsRightToLeftScript(c) ? TextFlow.RightToLeft : TextFlow.LeftToRight;
            }
        }
        return TextFlow.Neutral;
    }
}
