/*
 * Tests the meeting archive from end to end. Subtitle lines and cards are assembled into a
 * MeetingArchive, written to folders, scanned back by MeetingArchiveIndex and decoded. The tests
 * also cover summary attachment, folder naming, transcript rendering and transcript edits. Most
 * tests start from the Assembled fixture, and those that touch disk write into their own fresh
 * temp folder from TempDir.
 */
using System.Text.Json;
using Obvitia.Session.Archive;
using Obvitia.Stt;

namespace Obvitia.Tests.Archive;

public class ArchiveTests
{
    internal static string TempDir()
    {
        // A GUID in the name keeps tests that run at the same time out of each other's folders.
        var dir = Path.Combine(Path.GetTempPath(), "obvitia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static readonly DateTimeOffset Start = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);

    /// <summary>
    /// The lines are given out of order, with one blank line and one line with no start. Their
    /// origins are "对方", "我" and another. The card's time of 4000 matches "Why now?". The end is 3
    /// minutes after Start, so the duration is 180_000 ms.
    /// </summary>
    internal static MeetingArchive Assembled(string title = "Q3: plan?") => MeetingArchiveAssembler.Assemble(
        [
            new SubtitleLine { Text = "Why now?", IsFinal = true, Origin = "对方", StartMs = 4000, Translation = "为什么是现在？" },
            new SubtitleLine { Text = "  ", IsFinal = true, Origin = "我", StartMs = 100 },
            new SubtitleLine { Text = "Because the budget is ready.", IsFinal = true, Origin = "我", StartMs = 9000, Speaker = "1" },
            new SubtitleLine { Text = "Hi all", IsFinal = true, Origin = "x", StartMs = null },
        ],
        [new ArchiveCardInput(4000, "Why now?", ["预算"], [new MeetingArchive.KeySentence("The budget is ready.", "预算已到位")])],
        title, "zh", Start, Start.AddMinutes(3));

    [Fact]
    public void A_written_meeting_is_listed_by_the_index_with_title_duration_and_lines()
    {
        var root = TempDir();
        var writer = new MeetingArchiveWriter();
        var folder = writer.Write(Assembled(), "", root);
        // Writing the same title again gives a folder with " (2)" on the end.
        var second = writer.Write(Assembled(), "# Summary", root);
        // Only "broken", whose meeting file is not JSON, counts as skipped. The hidden and empty
        // folders are not counted.
        Directory.CreateDirectory(Path.Combine(root, "broken"));
        File.WriteAllText(Path.Combine(root, "broken", MeetingArchiveWriter.MeetingFileName), "{not json");
        Directory.CreateDirectory(Path.Combine(root, ".hidden"));
        Directory.CreateDirectory(Path.Combine(root, "empty"));

        Assert.Equal(MeetingArchiveNaming.FolderName(Start, "Q3: plan?"), Path.GetFileName(folder));
        // The colon and the question mark are dropped from "Q3: plan?".
        Assert.EndsWith("_Q3 plan", folder);
        Assert.Equal(Path.GetFileName(folder) + " (2)", Path.GetFileName(second));
        var scan = MeetingArchiveIndex.Scan(root);
        Assert.Equal((1, false), (scan.Skipped, scan.RootUnreadable));
        Assert.Equal([second, folder], scan.Entries.Select(e => e.Folder));
        var entry = scan.Entries[1];
        // The entry keeps the unsanitized title. The blank line is dropped, so 3 lines remain. An
        // empty summary counts as no summary.
        Assert.Equal(("Q3: plan?", 180_000L, 3, false, Start), (entry.Title, entry.DurationMs!.Value, entry.LineCount, entry.HasSummary, entry.StartedAt));
        Assert.True(scan.Entries[0].HasSummary);
        Assert.True(MeetingArchiveIndex.Scan(Path.Combine(root, "nope")).RootUnreadable);
        // No .claim files are expected to remain after writing.
        Assert.Empty(Directory.GetFiles(root, "*.claim"));
    }

    [Fact]
    public void Assembler_sorts_drops_blanks_and_makes_times_absolute()
    {
        var a = Assembled();
        // The line with no start sorts first and the blank line is gone.
        Assert.Equal(["Hi all", "Why now?", "Because the budget is ready."], a.Lines.Select(l => l.Text));
        // "对方" maps to remote, "我" to local, and any other origin to null.
        Assert.Equal([null, "remote", "local"], a.Lines.Select(l => l.Track));
        Assert.Equal(Start.ToUnixTimeMilliseconds() + 4000, a.Lines[1].StartEpochMs);
        Assert.Equal(a.Lines[1].StartEpochMs, a.Cards[0].QuestionStartEpochMs);
        // The JSON round trip keeps the lines and the card glosses.
        var back = MeetingArchive.Decode(a.ToJson());
        Assert.Equal(a.Lines, back.Lines);
        Assert.Equal("预算已到位", back.Cards[0].KeySentences[0].Gloss);
        // With no end time, the duration is null.
        Assert.Null(MeetingArchiveAssembler.Assemble([], [], "t", "en", Start, null).DurationMs);
    }

    [Fact]
    public void Decode_rejects_bad_input_and_newer_schemas()
    {
        // A non-object and an object with only a schema field are both JSON errors. A newer schema
        // is NotSupported instead.
        Assert.ThrowsAny<JsonException>(() => MeetingArchive.Decode("[]"));
        Assert.ThrowsAny<JsonException>(() => MeetingArchive.Decode("""{"schema":1}"""));
        var newer = Assembled() with { Schema = MeetingArchive.CurrentSchemaVersion + 1 };
        Assert.Throws<NotSupportedException>(() => MeetingArchive.Decode(newer.ToJson()));
    }

    [Fact]
    public void Attaching_a_summary_retitles_and_renames_and_refuses_to_overwrite()
    {
        var root = TempDir();
        var writer = new MeetingArchiveWriter();
        var folder = writer.Write(Assembled("draft"), "", root);
        // The new title renames the folder and is written into meeting.json.
        var renamed = writer.AttachSummary(folder, "- point", "Budget review");
        Assert.EndsWith("_Budget review", renamed);
        Assert.Equal("Budget review", MeetingArchive.Decode(File.ReadAllText(Path.Combine(renamed, "meeting.json"))).Title);
        // summary.md already exists, so writing it without overwrite fails and reports the path.
        var ex = Assert.Throws<MeetingArchiveWriter.SummaryExistsException>(() => writer.WriteSummary(renamed, "again"));
        Assert.Equal(Path.Combine(renamed, "summary.md"), ex.Path);
        Assert.Throws<MeetingArchiveWriter.EmptySummaryException>(() => writer.WriteSummary(renamed, " "));
        // "???" leaves no usable name, so the folder is expected to keep its current name while
        // the summary is replaced.
        Assert.Equal(renamed, writer.AttachSummary(renamed, "new", "???", overwrite: true));
        Assert.Equal("new", File.ReadAllText(Path.Combine(renamed, "summary.md")));
    }

    [Fact]
    public void Folder_names_are_sanitized_or_fall_back_to_the_time()
    {
        // Runs of slashes and tabs become single spaces, and the trailing dots and spaces go.
        Assert.Equal("a b c", MeetingArchiveNaming.Sanitize(" a/b\t\tc... "));
        Assert.Equal(60, MeetingArchiveNaming.Sanitize(new string('x', 80)).Length);
        // A title that sanitizes to nothing falls back to the local start time.
        Assert.Equal(Start.ToLocalTime().ToString("yyyy-MM-dd_HHmmss"), MeetingArchiveNaming.FolderName(Start, ":?"));
    }

    [Fact]
    public void Transcript_renders_with_or_without_time_and_speaker()
    {
        var a = Assembled();
        Assert.Equal("Hi all\nWhy now?\nBecause the budget is ready.\n", MeetingSummaryTranscript.Render(a, "zh", false));
        var en = MeetingSummaryTranscript.Render(a, "en", true).Split('\n');
        // With times on, a line with no start reads 00:00. The English labels are Them for remote,
        // Me for local and Speaker otherwise.
        Assert.Equal(["[00:00] Speaker: Hi all", "[00:04] Them: Why now?", "[00:09] Me: Because the budget is ready."], en[..3]);
        Assert.StartsWith("[00:04] 对方：", MeetingSummaryTranscript.Render(a, "zh", true).Split('\n')[1]);
        // A relative path is not kept as given. Null resolves to the default root.
        Assert.False(ArchiveRoot.Resolve("relative/path").Path == "relative/path");
        Assert.True(ArchiveRoot.Resolve(null).IsDefault);
        var custom = Path.Combine(Path.GetTempPath(), "meetings");
        Assert.Equal(new ArchiveRoot(custom, false), ArchiveRoot.Resolve(custom));
    }

    [Fact]
    public void Transcript_edits_replace_delete_and_clear_quoted_questions()
    {
        var a = Assembled();
        var outcome = TranscriptEdit.Apply([new TranscriptEdit.Op.Delete(1), new TranscriptEdit.Op.Replace(2, "Because the budget is ready now.")], a.Lines, a.Cards);
        var edited = Assert.IsType<TranscriptEdit.Outcome.Edited>(outcome);
        Assert.Equal(["Hi all", "Because the budget is ready now."], edited.Lines.Select(l => l.Text));
        Assert.Null(edited.Cards[0].Question);
        Assert.Null(edited.Lines[1].Translation);
        // A replacement that differs only by a trailing newline counts as Unchanged.
        Assert.IsType<TranscriptEdit.Outcome.Unchanged>(TranscriptEdit.Apply([new TranscriptEdit.Op.Replace(0, "Hi all\n")], a.Lines, a.Cards));
        Assert.Equal(TranscriptEdit.InvalidReason.IndexOutOfRange,
            Assert.IsType<TranscriptEdit.Outcome.Invalid>(TranscriptEdit.Apply([new TranscriptEdit.Op.Delete(9)], a.Lines, a.Cards)).Reason);
        // Touching one index twice is rejected, even by two different operations.
        Assert.Equal(TranscriptEdit.InvalidReason.DuplicateIndex,
            Assert.IsType<TranscriptEdit.Outcome.Invalid>(TranscriptEdit.Apply([new TranscriptEdit.Op.Delete(0), new TranscriptEdit.Op.Replace(0, "x")], a.Lines, a.Cards)).Reason);
        // Deleting a line the card does not quote keeps its question.
        var kept = Assert.IsType<TranscriptEdit.Outcome.Edited>(TranscriptEdit.Apply([new TranscriptEdit.Op.Delete(0)], a.Lines, a.Cards));
        Assert.Equal("Why now?", kept.Cards[0].Question);
        // The quote check matches whole words, so "go" inside "going" does not count.
        Assert.True(TranscriptEdit.QuotesSegment("so why now", "why now"));
        Assert.False(TranscriptEdit.QuotesSegment("going", "go"));
    }
}
