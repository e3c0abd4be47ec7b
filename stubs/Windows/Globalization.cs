// Stand-in for WinRT's Windows.Globalization, which exists only on Windows; names come from CultureInfo.
using System.Globalization;

namespace Windows.Globalization;

/// <summary>A language by its BCP-47 tag.</summary>
public sealed class Language
{
    public Language(string languageTag) => LanguageTag = languageTag;

    public string LanguageTag { get; }

    /// <summary>The language's name; throws for an unknown tag.</summary>
    public string DisplayName => CultureInfo.GetCultureInfo(LanguageTag).DisplayName;
}
