using System.Globalization;

namespace Obvitia.Cards;

/// <summary>Pure lines renderer for the stable context: the profile reference,
/// the profile context when it has content, and the target languages. The whole
/// stable context stays one document string end to end.</summary>
public static class StableContextLines
{
    public static string Render(
        string profileRef,
        string profileContext,
        string pointsLanguage,
        string keySentenceLanguage)
    {
        var languageLines =
            $"Target language for points: {DescribeLanguage(pointsLanguage)}\n" +
            $"Target language for key sentences: {DescribeLanguage(keySentenceLanguage)}";

        // Blank or invisibles-only context takes the short form, with no blank-line gaps.
        if (!HasContent(profileContext))
        {
            return "Profile reference (informational only; this build does not resolve it to file content): " +
                   profileRef + "\n" + languageLines;
        }

        // Layout: the reference line, a blank line, the context, a blank line, then the two
        // language lines.
        return "Profile reference (an opaque id, for reference only; the profile content it " +
               $"names is rendered below): {profileRef}\n\n{profileContext}\n\n{languageLines}";
    }

    /// <summary>Presence check — formatting whitespace counts as NOT content.
    /// Also treats control/format characters (ZWSP/BOM/directionals/zero-width)
    /// as not content, so an invisibles-only profileContext does not flip
    /// Render() onto the profile preamble.</summary>
    public static bool HasContent(string text) =>
        text.Any(c => !char.IsWhiteSpace(c) && !IsInvisibleControl(c));

    /// <summary>
    /// The check is per UTF-16 char. Surrogate halves fall in neither category, so characters
    /// outside the BMP count as content.
    /// </summary>
    private static bool IsInvisibleControl(char c)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        return category is UnicodeCategory.Format or UnicodeCategory.Control;
    }

    /// <summary>A known culture tag surfaces as "tag (English name / native
    /// name)"; an unknown tag falls back to the bare tag.</summary>
    public static string DescribeLanguage(string code)
    {
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            return code;
        }

        var english = culture.EnglishName;
        var native = culture.NativeName;
        // These catch a tag that resolves without a usable name: an empty name, the tag echoed
        // back, or a name containing "Unknown".
        if (string.IsNullOrEmpty(english) ||
            english.Equals(code, StringComparison.OrdinalIgnoreCase) ||
            english.Contains("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return code;
        }

        // Example: "de" gives "de (German / Deutsch)". "en", whose native name equals its English
        // one, gives "en (English)".
        if (!string.IsNullOrEmpty(native) && native != english)
        {
            return $"{code} ({english} / {native})";
        }

        return $"{code} ({english})";
    }
}
