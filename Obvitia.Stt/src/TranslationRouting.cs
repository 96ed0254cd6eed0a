namespace Obvitia.Stt;

/// <summary>
/// Routing decision for one Soniox token, from its <c>translation_status</c>.
/// One-way translation keeps both kinds of token in the same stream, so a token's status is the
/// only thing that says which side of the subtitle it belongs on — without it a translation
/// reads as a second spelling of the speaker, and merging the two is how "Hello"/"你好" ends up
/// on the same line.
///
/// Decoupled from <see cref="SonioxMessage"/> on purpose: the parser is the one component that
/// has to read this string, and depending on the message type would drag the engine in for one
/// field.
/// </summary>
public static class TranslationRouting
{
    /// <summary>
    /// Unknown and missing statuses fall to the default arm, so any token whose status is neither
    /// "translation" nor "none" is treated as original speech and kept as line text.
    /// </summary>
    public static TranslationRoute Route(string status) => status switch
    {
        "translation" => TranslationRoute.Translation,
        // "none" says the translation was asked for and produced nothing; it is kept apart from
        // original speech so callers can tell the two cases apart.
        "none" => TranslationRoute.NoneStatus,
        _ => TranslationRoute.Original,
    };
}
