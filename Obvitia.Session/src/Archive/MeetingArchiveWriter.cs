/*
 * Stores each meeting in its own folder as meeting JSON plus an optional markdown summary, both
 * written as UTF-8 without a BOM. Write creates the root, claims a unique folder through
 * UniqueFolder, and then writes the files. AttachSummary adds a summary later. When it gets a
 * usable title, it also rewrites the title in the JSON and tries to rename the folder to match.
 * Failures that leave it keeping the original folder path are swallowed.
 */
using System.Text;
using System.Text.Json;

namespace Obvitia.Session.Archive;

public sealed class MeetingArchiveWriter
{
    public const string MeetingFileName = "meeting.json";
    public const string SummaryFileName = "summary.md";
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    public const int CollisionLimit = 999;

    /// <summary>
    /// Returns the created folder. A blank summary means no summary file is written. File-write
    /// errors after the folder exists propagate unwrapped.
    /// </summary>
    public string Write(MeetingArchive archive, string summaryMarkdown, string root)
    {
        try
        {
            Directory.CreateDirectory(root);
        }
        catch (Exception e)
        {
            throw new RootUnavailableException(root, e.Message);
        }

        var folderName = MeetingArchiveNaming.FolderName(
            DateTimeOffset.FromUnixTimeMilliseconds(archive.StartedAtEpochMs), archive.Title);
        var folder = UniqueFolder(folderName, root);

        File.WriteAllText(Path.Combine(folder, MeetingFileName), archive.ToJson(), Utf8NoBom);
        if (!string.IsNullOrWhiteSpace(summaryMarkdown))
        {
            File.WriteAllText(Path.Combine(folder, SummaryFileName), summaryMarkdown, Utf8NoBom);
        }
        return folder;
    }

    public sealed class WriteException : Exception
    {
        public WriteException(string message) : base(message) { }
    }

    public sealed class RootUnavailableException : Exception
    {
        public RootUnavailableException(string path, string underlying)
            : base($"archive root unavailable: {path} ({underlying})") { }
    }

    public sealed class SummaryExistsException(string path) : Exception($"summary already exists: {path}")
    {
        public string Path { get; } = path;
    }

    public sealed class EmptySummaryException : Exception
    {
        public EmptySummaryException() : base("summary markdown is empty") { }
    }

    /// <summary>
    /// Rejects blank markdown. It also refuses to replace an existing summary unless overwrite is
    /// true.
    /// </summary>
    public void WriteSummary(string folder, string markdown, bool overwrite = false)
    {
        if (string.IsNullOrWhiteSpace(markdown)) throw new EmptySummaryException();
        var path = Path.Combine(folder, SummaryFileName);
        if (!overwrite && File.Exists(path)) throw new SummaryExistsException(path);
        File.WriteAllText(path, markdown, Utf8NoBom);
    }

    /// <summary>
    /// The summary is written first, so its exceptions propagate before any title change. The
    /// return value is the folder path that is current after the optional rename.
    /// </summary>
    public string AttachSummary(string folder, string markdown, string title, bool overwrite = false)
    {
        WriteSummary(folder, markdown, overwrite);

        // A title that sanitizes to empty leaves both the JSON and the folder name unchanged.
        if (MeetingArchiveNaming.Sanitize(title).Length == 0)
        {
            return folder;
        }
        var jsonPath = Path.Combine(folder, MeetingFileName);
        MeetingArchive archive;
        try
        {
            archive = MeetingArchive.Decode(File.ReadAllText(jsonPath));
            File.WriteAllText(jsonPath, archive.WithTitle(title).ToJson(), Utf8NoBom);
        }
        catch (Exception) { return folder; }

        var newName = MeetingArchiveNaming.FolderName(
            DateTimeOffset.FromUnixTimeMilliseconds(archive.StartedAtEpochMs), title);
        // No uniqueness suffix is applied here. If the target already exists, the move fails and
        // the original folder path is returned.
        if (newName == Path.GetFileName(folder))
        {
            return folder;
        }
        var parent = Path.GetDirectoryName(folder);
        if (parent == null) return folder;
        var target = Path.Combine(parent, newName);
        try
        {
            Directory.Move(folder, target);
            return target;
        }
        catch (Exception) { return folder; }
    }

    /// <summary>
    /// Tries baseName first, then "baseName (2)", and so on up to "baseName (999)".
    /// </summary>
    private static string UniqueFolder(string baseName, string root)
    {
        for (int n = 1; n <= CollisionLimit; n++)
        {
            var name = n == 1 ? baseName : $"{baseName} ({n})";
            var candidate = Path.Combine(root, name);
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                // The claim file is created with CreateNew and FileShare.None, so only one writer
                // can create it for a given name. An IOException means the name is already
                // claimed, and the loop moves on to the next number.
                var claim = candidate + ".claim";
                try
                {
                    using (new FileStream(claim, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // holds the claim for the moment the folder doesn't exist yet
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    throw new RootUnavailableException(root, e.Message);
                }

                try
                {
                    // The folder is checked again because it may have appeared between the first
                    // check and the claim.
                    if (Directory.Exists(candidate))
                    {
                        File.Delete(claim);
                        continue;
                    }
                    Directory.CreateDirectory(candidate);
                    return candidate;
                }
                catch (Exception e)
                {
                    throw new RootUnavailableException(root, e.Message);
                }
                finally
                {
                    // The finally block runs on success, on continue and on throw, so the claim
                    // file is removed in every case. Errors while deleting it are ignored.
                    try { File.Delete(claim); } catch (IOException) { }
                }
            }
        }
        // Reached only when all 999 candidate names are taken or claimed.
        throw new WriteException("too many collisions for folder: " + baseName);
    }
}
