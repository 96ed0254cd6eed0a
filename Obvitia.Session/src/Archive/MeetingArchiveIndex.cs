/*
 * Lists the archived meetings found under a root by decoding the meeting file in each subfolder.
 * Dot-prefixed folders and folders without the meeting file are passed over silently. Folders
 * whose file cannot be read or decoded are counted as skipped. If the root itself cannot be
 * listed, the result is empty and flagged RootUnreadable instead of throwing. Entries come back
 * newest first.
 */
using System.Text.Json;

namespace Obvitia.Session.Archive;

public static class MeetingArchiveIndex
{
    public sealed record Entry
    {
        public required string Folder { get; init; }
        public required string Title { get; init; }
        public required DateTimeOffset StartedAt { get; init; }
        public long? DurationMs { get; init; }
        public required int LineCount { get; init; }
        /// <summary>
        /// HasSummary reflects only whether the summary file existed at scan time.
        /// </summary>
        public required bool HasSummary { get; init; }
    }

    /// <summary>
    /// Skipped counts only folders that had a meeting file which failed to read or decode.
    /// </summary>
    public sealed record ScanResult(IReadOnlyList<Entry> Entries, int Skipped, bool RootUnreadable);

    public static ScanResult Scan(string root)
    {
        string[] dirs;
        try
        {
            dirs = Directory.GetDirectories(root);
        }
        catch (Exception)
        {
            // Any failure to list the root, such as a missing directory or denied access, ends up
            // here with a zero skip count.
            return new ScanResult(Array.Empty<Entry>(), 0, true);
        }
        var entries = new List<Entry>();
        var skipped = 0;
        foreach (var dir in dirs)
        {
            if (Path.GetFileName(dir).StartsWith('.')) continue;
            var json = Path.Combine(dir, MeetingArchiveWriter.MeetingFileName);
            if (!File.Exists(json)) continue;
            MeetingArchive archive;
            try { archive = MeetingArchive.Decode(File.ReadAllText(json)); }
            catch (Exception) { skipped++; continue; }
            entries.Add(new Entry
            {
                Folder = dir,
                Title = archive.Title,
                StartedAt = DateTimeOffset.FromUnixTimeMilliseconds(archive.StartedAtEpochMs),
                DurationMs = archive.DurationMs,
                LineCount = archive.Lines.Count,
                HasSummary = File.Exists(Path.Combine(dir, MeetingArchiveWriter.SummaryFileName)),
            });
        }
        // Entries are sorted by StartedAt descending. Ties fall back to folder name, ordinal and
        // descending, so "X (2)" comes before "X" because "X" is a prefix of it.
        entries.Sort((a, b) =>
        {
            var byTime = b.StartedAt.CompareTo(a.StartedAt);
            return byTime != 0 ? byTime : string.CompareOrdinal(Path.GetFileName(b.Folder), Path.GetFileName(a.Folder));
        });
        return new ScanResult(entries, skipped, false);
    }
}
