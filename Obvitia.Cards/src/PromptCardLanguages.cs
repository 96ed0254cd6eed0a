namespace Obvitia.Cards;

/// <summary>
/// Keep in sync with Sources/ObvitiaCards/PromptCardLanguages.swift.
/// </summary>
public static class PromptCardLanguages
{
    public const string InterfaceLanguage = "zh";

    /// <summary>Points are always written in the interface language.</summary>
    public static string Points(string profileLanguage, string keySentenceLanguage) =>
        InterfaceLanguage;

    /// <summary>
    /// Key sentences avoid the interface language when either side allows it. Profile "zh" with key
    /// "en" gives "en", and when neither is "zh" the profile language wins.
    /// </summary>
    public static string KeySentences(string profileLanguage, string keySentenceLanguage)
    {
        if (keySentenceLanguage == InterfaceLanguage) return profileLanguage;
        if (profileLanguage == InterfaceLanguage) return keySentenceLanguage;
        return profileLanguage;
    }
}
