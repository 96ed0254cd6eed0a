namespace Obvitia.Windows;

/// <summary>
/// How the desktop surface renders the user's own subtitles — a PURE value
/// derived from preferences, so the surface stops being the only place the
/// rules live (and stops needing a display before a test can reach them).
/// </summary>
/// <remarks>
/// The own column and the me/them axis both follow the own-subtitles
/// preference; they are derived together, never toggled independently. The
/// unattributed strip shows whenever there are lines without a known speaker.
/// </remarks>
public readonly record struct OwnSubtitlesDesktop(
    bool OwnColumn, bool UnattributedStrip, bool MeThemAxisEnabled)
{
    public static OwnSubtitlesDesktop For(bool showOwnSubtitles, bool hasUnattributedLines)
        => new(showOwnSubtitles, hasUnattributedLines, showOwnSubtitles);
}
