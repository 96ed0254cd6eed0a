namespace Obvitia.Stt;

/// <summary>
/// How a speaker label becomes unique across an app run.
/// </summary>
/// <remarks>
/// Soniox may recompute a provisional speaker segment's ID, so the service
/// re-claims the event uid. Treating that as a plain rename would merge an old
/// speaker into a newly coincident one and re-use its color. A generation on
/// uid-backed speakers keeps those identities apart until the service sends
/// the real raw speaker ID.
/// </remarks>
public static class SpeakerId
{
    /// <summary>Separates the generation from the raw per-connection speaker.</summary>
    public const char Separator = '|';

    /// <summary>Tag a raw service speaker for this run's connection.</summary>
    public static string Tagged(string raw, int generation) =>
        generation > 0 ? $"{generation}{Separator}{raw}" : raw;

    /// <summary>The run-connection generation, or 0 if untagged.</summary>
    public static int GenerationOf(string speaker) =>
        TryParsePrefix(speaker, out var generation, out _) && generation > 0
            ? generation
            : 0;

    /// <summary>Strip the generation, giving the service's <c>Speaker N</c> form.</summary>
    public static string RawOf(string speaker) =>
        TryParsePrefix(speaker, out _, out var cut)
            ? speaker[(cut + 1)..]
            : speaker;

    /// <summary>
    /// Parses a leading integer before the first separator. A prefix that is not a number, or a
    /// string with no separator, reads as untagged, so the raw speaker is returned whole.
    /// </summary>
    private static bool TryParsePrefix(string speaker, out int generation, out int cut)
    {
        generation = 0;
        // The first separator is taken, so the raw part may itself contain one. A leading sign is
        // accepted, and a zero or negative prefix still counts as a cut but reports generation 0.
        cut = speaker.IndexOf(Separator);
        return cut >= 0
            && int.TryParse(speaker.AsSpan(0, cut), System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out generation);
    }
}
