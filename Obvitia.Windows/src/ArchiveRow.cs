using System.IO;
using Obvitia.Session.Archive;

namespace Obvitia.Windows;

/// <summary>
/// One Session in the Archive list — a thin view over an <see cref="MeetingArchiveIndex.Entry"/> carrying the
/// title + subtitle the row binds.
/// </summary>
/// <param name="Entry">The index entry the row reads.</param>
public sealed record ArchiveRow(MeetingArchiveIndex.Entry Entry)
{
    /// <summary>The row's main label — the archive-level title, falling back to the folder name on a blank.</summary>
    public string Title => string.IsNullOrWhiteSpace(Entry.Title) ? Path.GetFileName(Entry.Folder) : Entry.Title;

    /// <summary>
    /// The row's second line — "yyyy-MM-dd HH:mm" / "N minutes" / "K lines" / "not summarized yet", joined
    /// with a middot separator. The duration segment is omitted when null or zero; "not summarized yet"
    /// surfaces only while the Session has no summary.
    /// </summary>
    public string Subtitle
    {
        get
        {
            // Invariant culture keeps the date pattern fixed whatever the UI culture; only the
            // time zone follows the user.
            var parts = new List<string> { Entry.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) };
            // Null, zero and negative durations drop the minutes segment entirely.
            if (Entry.DurationMs is { } ms && ms > 0)
            {
                // Clamped so any positive duration under a minute still reads as 1 minute, e.g.
                // 45000 ms shows 1, never 0.
                parts.Add(string.Format(Loc.T(Strings.MinutesFormat), Math.Max(1, ms / 60000)));
            }
            parts.Add(string.Format(Loc.T(Strings.LinesFormat), Entry.LineCount));
            if (!Entry.HasSummary)
            {
                parts.Add(Loc.T(Strings.NotSummarizedYet));
            }
            return string.Join(" · ", parts);
        }
    }
}
