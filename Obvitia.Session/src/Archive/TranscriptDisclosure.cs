namespace Obvitia.Session.Archive;

/// <summary>
/// The transcript disclosure under a summary: collapsed by default, with the
/// localisation key for its toggle.
/// </summary>
public static class TranscriptDisclosure
{
    /// <summary>
    /// The transcript starts collapsed; CopyKey(DefaultExpanded) therefore gives the "show" label.
    /// </summary>
    public const bool DefaultExpanded = false;

    public static string CopyKey(bool expanded)
    {
        return expanded ? "summaryHideTranscript" : "summaryShowTranscript";
    }
}
