/*
 * Builds archive folder names from a meeting's start time and title. The title is sanitized and
 * then prefixed with the local date. If the sanitized title is empty, a full local timestamp is
 * used instead.
 */
using System.Globalization;
using System.Text;

namespace Obvitia.Session.Archive;

public static class MeetingArchiveNaming
{
    /// <summary>
    /// These characters are replaced with spaces: path separators, characters reserved in Windows
    /// file names, and line breaks and tabs.
    /// </summary>
    private static readonly char[] Forbidden = "/\\:*?\"<>|\n\r\t".ToCharArray();

    public static string Sanitize(string title)
    {
        var sb = new StringBuilder(title.Length);
        foreach (var ch in title)
        {
            sb.Append(Array.IndexOf(Forbidden, ch) >= 0 ? ' ' : ch);
        }
        // Splitting with a null separator splits on whitespace. This collapses each run of
        // whitespace to a single space and trims both ends.
        var collapsed = string.Join(' ', sb.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The result is capped at 60 UTF-16 chars. Trailing dots and spaces are then removed, so
        // "notes..." becomes "notes".
        var capped = collapsed.Length > 60 ? collapsed[..60] : collapsed;
        return capped.TrimEnd('.', ' ');
    }

    public static string FolderName(DateTimeOffset startedAt, string title)
    {
        // This uses the machine's local time zone, so the same instant can give different names on
        // different machines.
        var local = startedAt.ToLocalTime();
        var safe = Sanitize(title);
        // A title such as "???" sanitizes to empty and falls back to the "yyyy-MM-dd_HHmmss" form.
        if (safe.Length == 0)
            return local.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        return local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "_" + safe;
    }
}
