using System.Globalization;
using System.Text;

namespace Obvitia.Session.Archive;

/// The summaries a folder has made: the current one, '<c>summary.md</c>' next to its
/// '<c>summary.json</c>', and the older ones in '<c>summaries/</c>', each named for the moment
/// it was made.
public static class SummaryVersions
{
    public const string DirectoryName = "summaries";

    /// The current summary first, then the older ones - newest first, ties on the name broken
    /// the way a directory listing breaks them everywhere else.
    public static IReadOnlyList<Version> List(string folder)
    {
        var all = new List<Version>();

        var currentPath = Path.Combine(folder, MeetingArchiveWriter.SummaryFileName);
        if (File.Exists(currentPath))
        {
            var current = SummaryRecord.Read(folder);
            all.Add(new Version(currentPath, current, IsCurrent: true,
                current?.GeneratedAtEpochMs ?? ModifiedMs(currentPath)));
        }

        var older = OlderMarkdownFiles(folder)
            .Select(md =>
            {
                var stem = Path.GetFileNameWithoutExtension(md);
                var record = ReadRecord(Path.Combine(Path.GetDirectoryName(md)!, stem + ".json"));
                return new Version(md, record, IsCurrent: false,
                    record?.GeneratedAtEpochMs ?? LeadingMs(stem) ?? ModifiedMs(md));
            });

        // Versions with no time at all sort as 0, after every stamped one; equal stamps then go by
        // the numeric suffix, highest first, so "x-2" comes before "x-1" and "x" last.
        all.AddRange(older
            .OrderByDescending(v => v.GeneratedAtEpochMs ?? 0)
            .ThenByDescending(v => SuffixNumber(v.MarkdownPath))
            .ThenBy(v => Path.GetFileName(v.MarkdownPath), StringComparer.Ordinal));
        return all;
    }

    /// <summary>
    /// Counts the same files List returns without reading any records, so the two agree even when a
    /// record cannot be read.
    /// </summary>
    public static int Count(string folder) =>
        (File.Exists(Path.Combine(folder, MeetingArchiveWriter.SummaryFileName)) ? 1 : 0) + OlderMarkdownFiles(folder).Count();

    /// The current summary retires: moved into '<c>summaries/</c>' under the name of when it
    /// was made, its record alongside. Null when there is nothing to move.
    internal static Moved? ArchiveCurrent(string folder)
    {
        var currentPath = Path.Combine(folder, MeetingArchiveWriter.SummaryFileName);
        if (!File.Exists(currentPath)) return null;

        // A current summary with no record has no other name: the file is the only thing saying
        // when it was made, and it came from this app, so now is near enough.
        var stamp = SummaryRecord.Read(folder)?.GeneratedAtEpochMs
            ?? ModifiedMs(currentPath)
            ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var directory = Path.Combine(folder, DirectoryName);
        Directory.CreateDirectory(directory);

        // Tries "stamp", then "stamp-1", "stamp-2" and so on until a name is free; the loop only
        // ends by returning or throwing. A stamp of 1700000000000 that is taken gives
        // "1700000000000-1.md".
        for (var suffix = 0; ; suffix++)
        {
            var stem = suffix == 0
                ? stamp.ToString(CultureInfo.InvariantCulture)
                : $"{stamp.ToString(CultureInfo.InvariantCulture)}-{suffix}";
            var target = Path.Combine(directory, stem + ".md");
            if (File.Exists(target) || Directory.Exists(target)) continue;

            try
            {
                File.Move(currentPath, target, overwrite: false);
            }
            catch (Exception)
            {
                // The move can fail because another caller moved the same file first; with the
                // source gone there is nothing left to retire.
                if (!File.Exists(currentPath)) return null; // someone else retired it
                if (File.Exists(target)) continue;          // they took the name
                throw;
            }

            // After the markdown has gone: a move that failed has not moved the record's file
            // with it.
            var oldRecord = Path.Combine(folder, SummaryRecord.FileName);
            var recordTarget = Path.Combine(directory, stem + ".json");
            var hadRecord = File.Exists(oldRecord);
            try
            {
                // overwrite is false, so a record already sitting at the target makes this throw
                // and the catch below drops it, leaving the markdown archived without a record.
                if (hadRecord) File.Move(oldRecord, recordTarget, overwrite: false);
                else File.WriteAllText(recordTarget, new SummaryRecord(null, null, stamp).Encoded(), Utf8NoBom);
            }
            catch (Exception)
            {
                // A version with no record is still a summary.
            }

            // Record is null when one was written here rather than moved, which tells Restore to
            // delete that file instead of moving it back.
            return new Moved(target, hadRecord ? recordTarget : null);
        }
    }

    /// Putting a moved current summary back, the way it was. If something else has since taken
    /// the current spot it is the older version that ought to stay there.
    internal static void Restore(Moved moved, string folder)
    {
        var currentPath = Path.Combine(folder, MeetingArchiveWriter.SummaryFileName);
        if (File.Exists(currentPath)) return;

        // The markdown goes back before the record, so a failure here leaves both files in the
        // archive together.
        try { File.Move(moved.Markdown, currentPath, overwrite: false); }
        catch (Exception) { return; } // it is wherever it is, and the caller is undoing an error
        var markdownRecord = Path.ChangeExtension(moved.Markdown, ".json");
        try
        {
            if (moved.Record != null)
                File.Move(markdownRecord, Path.Combine(folder, SummaryRecord.FileName), overwrite: false);
            else File.Delete(markdownRecord);
        }
        catch (Exception) { } // the summary is back, which is what matters

        RemoveEmptyDirectory(folder);
    }

    internal static void Delete(Version version, string folder)
    {
        if (!version.IsCurrent)
        {
            RemoveFile(version.MarkdownPath);
            try { File.Delete(Path.ChangeExtension(version.MarkdownPath, ".json")); }
            catch (Exception) { } // a record without its summary is nothing
            RemoveEmptyDirectory(folder);
            return;
        }

        RemoveFile(Path.Combine(folder, MeetingArchiveWriter.SummaryFileName));
        try { File.Delete(Path.Combine(folder, SummaryRecord.FileName)); } catch (Exception) { }

        // Asked again afterwards: 'List' is whatever is actually there, not what the caller
        // looked at before it asked.
        var next = List(folder).FirstOrDefault(v => !v.IsCurrent);
        // Only the newest older version is promoted; when there is none, the folder is left with
        // no current summary.
        if (next != null) Promote(next, folder);

        RemoveEmptyDirectory(folder);
    }

    /// An older summary becomes the current one, its record with it.
    private static void Promote(Version next, string folder)
    {
        // Throws if a current summary has reappeared in the meantime; the older version then stays
        // where it is.
        File.Move(next.MarkdownPath, Path.Combine(folder, MeetingArchiveWriter.SummaryFileName), overwrite: false);
        var record = Path.ChangeExtension(next.MarkdownPath, ".json");
        if (File.Exists(record))
        {
            try { File.Move(record, Path.Combine(folder, SummaryRecord.FileName), overwrite: false); }
            catch (Exception) { } // a summary with no stamp still comes up
        }
    }

    private static void RemoveFile(string path)
    {
        // A missing file throws rather than passing silently, so deleting a version that has
        // already gone is reported to the caller.
        if (!File.Exists(path)) throw new FileNotFoundException("summary version is gone", path);
        File.Delete(path);
    }

    private static void RemoveEmptyDirectory(string folder)
    {
        var directory = Path.Combine(folder, DirectoryName);
        try
        {
            // Only an empty directory is removed, so a leftover record or any other file keeps it
            // in place.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                Directory.Delete(directory);
        }
        catch (Exception) { }
    }

    // Hidden files are never shown and never counted.
    private static IEnumerable<string> OlderMarkdownFiles(string folder)
    {
        var directory = Path.Combine(folder, DirectoryName);
        string[] names;
        try { names = Directory.GetFiles(directory); }
        catch (Exception) { return []; } // there has never been one

        return names.Where(f =>
        {
            var name = Path.GetFileName(f);
            // The match is ordinal and case-sensitive, so "x.MD" is not a version.
            return name.EndsWith(".md", StringComparison.Ordinal) && !name.StartsWith('.');
        });
    }

    private static SummaryRecord? ReadRecord(string path)
    {
        try { return File.Exists(path) ? SummaryRecord.Decode(File.ReadAllText(path, Encoding.UTF8)) : null; }
        catch (Exception) { return null; } // no stamp: ordered by its name or its file's time
    }

    /// '<c>…-3</c>' is third, not ninth: the number has to be read as a number when ties are
    /// broken.
    internal static long SuffixNumber(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        var cut = stem.LastIndexOf('-');
        // A stem with no '-' or a non-numeric tail counts as 0; the sign is allowed, so a tail
        // like "-5" after the cut reads as a number rather than 0.
        return cut >= 0 && long.TryParse(stem[(cut + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;
    }

    internal static long? LeadingMs(string stem)
    {
        // char.IsNumber also accepts non-ASCII numerals, but NumberStyles.None with the invariant
        // culture fails on them, giving null; an empty prefix gives null as well.
        var digits = new string(stem.TakeWhile(char.IsNumber).ToArray());
        return long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var ms) ? ms : null;
    }

    private static long? ModifiedMs(string path)
    {
        try
        {
            return File.Exists(path)
                ? new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero).ToUnixTimeMilliseconds()
                : null;
        }
        catch (Exception) { return null; }
    }

    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public sealed record Version(string MarkdownPath, SummaryRecord? Record, bool IsCurrent, long? GeneratedAtEpochMs);

    internal sealed record Moved(string Markdown, string? Record);
}
