/*
 * Exercises the summary side of the archive: version files that move summary.md and its record
 * into a summaries folder, the JSON record codec, two-level topic trees, plain copy and share
 * text, and the request and parse pairs for meeting titles and summary translations. Request tests
 * parse the built body with JsonDocument and check the system message, the nonce-fenced user
 * message and the token-limit field. Failure tests check the Kind carried by each thrown
 * exception, not its message. The last two tests cover language detection, picking a translation
 * target, and which language pairs yield a meeting translation mode.
 */
using System.Text.Json;
using Obvitia.Session.Archive;
using Obvitia.Session.Localization;
using Obvitia.Stt;
using Obvitia.Tests.Cards;

namespace Obvitia.Tests.Archive;

public class SummaryTests
{
    [Fact]
    public void Versions_retire_restore_delete_and_promote_summaries()
    {
        // The version test works in its own temp folder from ArchiveTests, so its file moves touch
        // no other test.
        var folder = ArchiveTests.TempDir();
        File.WriteAllText(Path.Combine(folder, "summary.md"), "v1");
        // The record beside summary.md carries the epoch-ms value 1000, which ArchiveCurrent uses
        // to name the archived copy, as the next assert shows with summaries/1000.md.
        File.WriteAllText(Path.Combine(folder, SummaryRecord.FileName), new SummaryRecord(SummaryFormat.Short, AppLanguage.Zh, 1000).Encoded());
        // ArchiveCurrent returns a nullable version; the null-forgiving operator holds because a
        // current summary exists here.
        var moved = SummaryVersions.ArchiveCurrent(folder)!;
        Assert.EndsWith(Path.Combine("summaries", "1000.md"), moved.Markdown);
        File.WriteAllText(Path.Combine(folder, "summary.md"), "v2");
        File.WriteAllText(Path.Combine(folder, SummaryRecord.FileName), new SummaryRecord(SummaryFormat.Map, AppLanguage.En, 2000).Encoded());
        SummaryVersions.ArchiveCurrent(folder);
        // After two archives the folder holds 1000.md and 2000.md, and v3 becomes the current
        // summary.
        File.WriteAllText(Path.Combine(folder, "summary.md"), "v3");

        // List puts the current summary first and then archived versions newest first, so the
        // order is current, 2000, 1000 and Count is 3.
        var list = SummaryVersions.List(folder);
        Assert.Equal(3, SummaryVersions.Count(folder));
        Assert.True(list[0].IsCurrent);
        Assert.Equal([2000L, 1000L], list.Skip(1).Select(v => v.GeneratedAtEpochMs!.Value));
        // list[1] is the 2000 version, and its record kept the Map format written for v2.
        Assert.Equal(SummaryFormat.Map, list[1].Record!.Format);

        // Deleting the current version promotes the newest archived one: v2's text returns to
        // summary.md and its record with timestamp 2000 becomes the current record.
        SummaryVersions.Delete(list[0], folder);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(folder, "summary.md")));
        Assert.Equal(2000, SummaryRecord.Read(folder)!.GeneratedAtEpochMs);
        // Archiving v2 again and restoring that same copy makes v2 current once more.
        var again = SummaryVersions.ArchiveCurrent(folder)!;
        SummaryVersions.Restore(again, folder);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(folder, "summary.md")));
        // The entry at index 1 is the 1000 version, the only archived copy left; deleting it
        // leaves just the current summary and removes the empty summaries directory.
        SummaryVersions.Delete(SummaryVersions.List(folder)[1], folder);
        Assert.Equal(1, SummaryVersions.Count(folder));
        Assert.False(Directory.Exists(Path.Combine(folder, SummaryVersions.DirectoryName)));
        // A version pointing at a file that does not exist makes Delete throw
        // FileNotFoundException rather than pass silently.
        Assert.Throws<FileNotFoundException>(() => SummaryVersions.Delete(new SummaryVersions.Version(Path.Combine(folder, "gone.md"), null, false, null), folder));
    }

    [Fact]
    public void Records_encode_sorted_and_decode_leniently()
    {
        // Encoded writes keys in sorted order with lower-case wire names; when every other field
        // is null only schemaVersion is written, as the next line shows.
        Assert.Equal("""{"format":"checklist","generatedAtEpochMs":5,"language":"en","schemaVersion":1}""",
            new SummaryRecord(SummaryFormat.Checklist, AppLanguage.En, 5).Encoded());
        Assert.Equal("""{"schemaVersion":1}""", new SummaryRecord(null, null, null).Encoded());
        // Decode is lenient per field: the unknown format "poem" and language "fr" become null
        // while the timestamp 7 is kept.
        Assert.Equal(new SummaryRecord(null, null, 7), SummaryRecord.Decode("""{"format":"poem","language":"fr","generatedAtEpochMs":7,"schemaVersion":1}"""));
        // A schemaVersion other than 1, or text that is not JSON, decodes to null.
        Assert.Null(SummaryRecord.Decode("""{"schemaVersion":2}"""));
        Assert.Null(SummaryRecord.Decode("nope"));
        Assert.Equal(SummaryFormat.Map, SummaryFormatExtensions.FromWire("map"));
        // FromWire is case-sensitive: "map" maps to Map, "Map" gives null.
        Assert.Null(SummaryFormatExtensions.FromWire("Map"));
        // Preference readers fall back: a null format reads as Short, and an unknown language
        // string reads as the fallback passed in.
        Assert.Equal(SummaryFormat.Short, SummaryPreferences.Format(null));
        Assert.Equal(AppLanguage.En, SummaryPreferences.Language("x", AppLanguage.En));
        // Every format in DisplayOrder round-trips through its wire name.
        Assert.All(SummaryFormatExtensions.DisplayOrder, f => Assert.Equal(f, SummaryFormatExtensions.FromWire(f.Wire())));
    }

    [Fact]
    public void Tree_parses_two_levels_with_tags_and_shares_them()
    {
        var tree = SummaryTree.Parse("# T\n- Budget\n  - **Decided:** ship in May\n    - deep detail\n- 人员\n  - 行动：招两人\n")!;
        Assert.Equal(["Budget", "人员"], tree.Topics.Select(t => t.Text));
        // The bold Decided prefix becomes the Decided kind, and the third-level "deep detail" line
        // is lifted to a second-level Point, so each topic keeps one level of children.
        Assert.Equal([SummaryTree.Kind.Decided, SummaryTree.Kind.Point], tree.Topics[0].Children.Select(c => c.Kind));
        // ShareText trims the title, adds a blank line after it, and writes the tag back as plain
        // "Decided:" without bold markers.
        Assert.Equal("Title\n\n- Budget\n  - Decided: ship in May\n  - deep detail\n- 人员\n  - 行动：招两人", tree.ShareText(" Title "));
        // Input with only top-level bullets and no heading parses to null.
        Assert.Null(SummaryTree.Parse("- flat\n- list"));
        Assert.Equal("action", SummaryTree.Kind.Action.Wire());
    }

    [Fact]
    public void Copy_text_strips_markdown_and_shares_by_format()
    {
        // Plain drops outer blank lines, the heading marker and bold markers, and collapses the
        // run of blank lines to one; "#3 topic" is kept as text, not read as a heading.
        Assert.Equal("Title\nbold text\n\n#3 topic", SummaryCopyText.Plain("\n\n## Title\n**bold** text\n\n\n#3 topic\n\n"));
        // Short prefixes the trimmed title and a blank line, Email gives the body alone, Map keeps
        // the bullet markdown, and a blank body gives the title alone.
        Assert.Equal("T\n\nbody", SummaryCopyText.ShareText(" T ", "body", SummaryFormat.Short));
        Assert.Equal("body", SummaryCopyText.ShareText("T", "body", SummaryFormat.Email));
        Assert.Equal("T\n\n- a\n  - b", SummaryCopyText.ShareText("T", "- a\n  - b", SummaryFormat.Map));
        Assert.Equal("T", SummaryCopyText.ShareText("T", "  ", null));
    }

    /// <summary>
    /// One assembled archive from ArchiveTests is shared by the title tests; its transcript begins
    /// with the lines "Hi all" and "Why now?".
    /// </summary>
    static readonly MeetingArchive Meeting = ArchiveTests.Assembled();

    [Fact]
    public void Title_request_fences_the_transcript_and_parse_cleans_the_title()
    {
        // The fixed nonce N makes the transcript fence tags predictable, and the "en" argument
        // shows up in the system prompt as "English".
        var body = MeetingTitleGenerator.RequestBody(Meeting, "m", "zh", "en", nonce: "N", chatUpstream: "openai");
        using var doc = JsonDocument.Parse(body);
        var system = doc.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
        var user = doc.RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!;
        Assert.Contains("English", system);
        // The system prompt ends with the raw output schema from the shared prompt corpus, and the
        // token cap comes from the same corpus.
        Assert.EndsWith(MeetingSummaryPromptCorpus.Shared.Title.OutputSchema.GetRawText(), system);
        Assert.Contains("<transcript-N>\nHi all\nWhy now?\n", user);
        Assert.Equal(MeetingSummaryPromptCorpus.Shared.Title.MaxTokens, doc.RootElement.GetProperty("max_completion_tokens").GetInt32());
        // Parse finds the JSON object inside chatty text and a code fence, then strips the corner
        // brackets and trailing full stop and folds the newline into a space.
        Assert.Equal("Budget review", MeetingTitleGenerator.Parse(PromptCardTests.Completion("Sure: ```{\"title\":\"「Budget\\nreview」。\"}```")));
        // Clean cuts a 100-character title down to MaxTitleCharacters.
        Assert.Equal(MeetingSummaryPromptCorpus.Shared.Title.MaxTitleCharacters, MeetingTitleGenerator.Clean(new string('x', 100)).Length);
        // Excerpt keeps whole lines from both ends within the 8-character budget and marks the gap
        // with an ellipsis line: "ab" and "yz" stay, "cd" and "wx" are dropped.
        Assert.Equal("ab\n…\nyz", MeetingTitleGenerator.Excerpt("ab\ncd\nwx\nyz", 8));
        // An archive assembled from no segments has an empty transcript, so building the request
        // fails with EmptyTranscript.
        var empty = MeetingArchiveAssembler.Assemble([], [], "t", "zh", DateTimeOffset.UnixEpoch, null);
        Assert.Equal(MeetingTitleGenerator.FailureKind.EmptyTranscript,
            Assert.Throws<MeetingTitleGenerator.TitleException>(() => MeetingTitleGenerator.RequestBody(empty, "m", "zh", "zh")).Kind);
    }

    /// <summary>
    /// Non-JSON text and content without a title field are MalformedResponse, an error object is
    /// TransportFailed, and finish_reason length or content_filter map to Truncated and Refused.
    /// </summary>
    [Theory]
    [InlineData("nope", MeetingTitleGenerator.FailureKind.MalformedResponse)]
    [InlineData("""{"error":{"code":"x"}}""", MeetingTitleGenerator.FailureKind.TransportFailed)]
    [InlineData("""{"choices":[{"finish_reason":"length"}]}""", MeetingTitleGenerator.FailureKind.Truncated)]
    [InlineData("""{"choices":[{"finish_reason":"content_filter"}]}""", MeetingTitleGenerator.FailureKind.Refused)]
    [InlineData("""{"choices":[{"message":{"content":"{\"name\":\"x\"}"}}]}""", MeetingTitleGenerator.FailureKind.MalformedResponse)]
    public void Title_parse_classifies_failures(string response, MeetingTitleGenerator.FailureKind kind)
        => Assert.Equal(kind, Assert.Throws<MeetingTitleGenerator.TitleException>(() => MeetingTitleGenerator.Parse(response)).Kind);

    [Fact]
    public void Translation_request_names_the_target_and_parse_takes_the_translation()
    {
        // The surrounding spaces of the summary are trimmed inside the fence, and the
        // tokenLimitKey argument names the JSON field that carries the token cap.
        var body = MeetingSummaryTranslator.RequestBody(" - 决定：五月上线 ", "en", "m", nonce: "N", tokenLimitKey: "max_tokens");
        using var doc = JsonDocument.Parse(body);
        var system = doc.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
        Assert.Contains("English", system);
        // The target placeholder in the prompt template must be fully replaced by the target
        // language name.
        Assert.DoesNotContain(MeetingSummaryTranslator.TargetPlaceholder, system);
        Assert.EndsWith("<summary-N>\n- 决定：五月上线\n</summary-N>", doc.RootElement.GetProperty("messages")[1].GetProperty("content").GetString());
        Assert.Equal(MeetingSummaryTranslationCorpus.Shared.MaxTokens, doc.RootElement.GetProperty("max_tokens").GetInt32());
        // Parse reads the translation field from the completion's JSON content and trims it.
        Assert.Equal("- Decided: ship in May", MeetingSummaryTranslator.Parse(PromptCardTests.Completion("""{"translation":" - Decided: ship in May "}""")));
        // Blank text is rejected with EmptyText while the request is being built.
        Assert.Equal(MeetingSummaryTranslator.FailureKind.EmptyText,
            Assert.Throws<MeetingSummaryTranslator.TranslationException>(() => MeetingSummaryTranslator.RequestBody(" ", "en", "m")).Kind);
        // "fr" has no prompt entry, so SystemPrompt throws KeyNotFoundException rather than a
        // TranslationException.
        Assert.Throws<KeyNotFoundException>(() => MeetingSummaryTranslator.SystemPrompt("fr"));
        // An empty translation string counts as MalformedResponse, and a content_filter finish
        // counts as Refused.
        Assert.Equal(MeetingSummaryTranslator.FailureKind.MalformedResponse,
            Assert.Throws<MeetingSummaryTranslator.TranslationException>(() => MeetingSummaryTranslator.Parse(PromptCardTests.Completion("""{"translation":""}"""))).Kind);
        Assert.Equal(MeetingSummaryTranslator.FailureKind.Refused,
            Assert.Throws<MeetingSummaryTranslator.TranslationException>(() => MeetingSummaryTranslator.Parse(PromptCardTests.Completion("x", "content_filter"))).Kind);
    }

    [Fact]
    public void Text_language_follows_the_corpus_cases_and_picks_a_target()
    {
        // Every detection case in the shared translation corpus must match, so the corpus defines
        // the expected results.
        Assert.All(MeetingSummaryTranslationCorpus.Shared.DetectCases, c => Assert.Equal(c.Expected, MeetingSummaryTextLanguage.Detect(c.Text)));
        // A Chinese summary gets a target only when the app language differs: the region-tagged
        // "en-US" yields "en", while "zh" yields null.
        Assert.Equal("en", MeetingSummaryTextLanguage.TranslationTarget("五月上线", "en-US"));
        Assert.Null(MeetingSummaryTextLanguage.TranslationTarget("五月上线", "zh"));
        // ExtractJsonObject skips braces inside strings, so the "}" value does not close the
        // object and the trailing text is dropped; an unclosed object gives null.
        Assert.Equal("{\"a\":\"}\"}", MeetingSummarizer.ExtractJsonObject("text {\"a\":\"}\"} more}"));
        Assert.Null(MeetingSummarizer.ExtractJsonObject("{ unclosed"));
    }

    [Fact]
    public void Meeting_translation_choice_needs_two_supported_different_languages()
    {
        // Pair needs translation switched on, two supported codes and distinct languages; "zh" and
        // "ZH" count as the same, and "xx" is unsupported.
        Assert.Equal(("ja", "zh"), MeetingTranslationChoice.Pair(true, "ja", "zh"));
        Assert.Null(MeetingTranslationChoice.Pair(true, "zh", "ZH"));
        Assert.Null(MeetingTranslationChoice.Pair(false, "ja", "zh"));
        Assert.Null(MeetingTranslationChoice.Pair(true, "xx", "zh"));
        // For inputs "ja" and "zh", Mode builds TwoWay("zh", "ja"), and a same-language pair gives
        // the None mode.
        Assert.Equal(new SonioxTranslationMode.TwoWay("zh", "ja"), MeetingTranslationChoice.Mode(true, "ja", "zh"));
        Assert.IsType<SonioxTranslationMode.None>(MeetingTranslationChoice.Mode(true, "en", "en"));
        // An unsupported code falls back to the given app language, and a supported one is kept.
        Assert.Equal("zh", MeetingTranslationChoice.LanguageOrAppLanguage("klingon", "zh"));
        Assert.Equal("ja", MeetingTranslationChoice.LanguageOrAppLanguage("ja", "zh"));
        // With translation off, the fourth argument, "en", is used for both sides of the
        // prompt-card pair.
        Assert.Equal(("en", "en"), MeetingTranslationChoice.PromptCardPair(false, "ja", "zh", "en"));
        Assert.Equal("日语 → 简体中文", MeetingTranslationChoice.PairText("日语", "简体中文"));
    }
}
