/*
 * Tests how TranscriptAssembler turns streamed Soniox tokens into finalized lines plus one draft,
 * how translation tokens attach to those lines, how session config is written to JSON and how
 * server messages are parsed. The helpers T and M build tokens and messages, and each test feeds
 * its messages in order to a single assembler, because the draft and the finalized list carry over
 * from one Process call to the next.
 */
using Obvitia.Stt;

namespace Obvitia.Tests.Stt;

public class TranscriptAssemblerTests
{
    /// <summary>
    /// Each token defaults to final, speaker "1", no translation status and no start time, so a
    /// test only spells out what differs.
    /// </summary>
    internal static SonioxToken T(string text, bool final = true, string? speaker = "1", string? status = null, int? start = null)
        => new() { Text = text, IsFinal = final, Speaker = speaker, TranslationStatus = status, StartMs = start };

    static SonioxMessage M(params SonioxToken[] tokens) => new() { Tokens = [.. tokens] };

    [Fact]
    public void Finals_with_no_tail_end_the_line_and_drafts_show_until_confirmed()
    {
        var a = new TranscriptAssembler();
        a.Process(M(T("Hel", final: false)));
        Assert.Equal("Hel", a.Draft!.Text);
        Assert.False(a.Draft.IsFinal);
        // "Hello" is final but a non-final " wor" follows it, so no line closes yet and the draft
        // shows both pieces joined.
        a.Process(M(T("Hello", start: 120), T(" wor", final: false)));
        Assert.Equal("Hello wor", a.Draft!.Text);
        Assert.Empty(a.Finalized);
        // A final token with no non-final tail closes the line "Hello world", which keeps StartMs
        // 120 from its first token, and the draft becomes null.
        a.Process(M(T(" world")));
        var line = Assert.Single(a.Finalized);
        Assert.Equal(("Hello world", "1", 120, true), (line.Text, line.Speaker, line.StartMs, line.IsFinal));
        Assert.Null(a.Draft);
    }

    [Fact]
    public void Markers_end_the_line_and_never_become_text()
    {
        var a = new TranscriptAssembler();
        // The "<end>" marker closes the "one" line and is dropped from the text; the non-final
        // "two" then starts a fresh draft.
        a.Process(M(T("one"), T("<end>"), T("two", final: false)));
        Assert.Equal("one", Assert.Single(a.Finalized).Text);
        Assert.Equal("two", a.Draft!.Text);
        // IsMarker also accepts a marker wrapped in spaces.
        Assert.True(TranscriptAssembler.IsMarker(" <fin> "));
    }

    [Fact]
    public void A_speaker_change_splits_lines_and_speakerless_tokens_join_the_current_one()
    {
        var a = new TranscriptAssembler();
        // "b" has no speaker, so it joins speaker 1's line as "ab"; "c" changes the speaker to "2"
        // and starts a new line.
        a.Process(M(T("a", speaker: "1"), T("b", speaker: null), T("c", speaker: "2")));
        Assert.Equal([("ab", "1"), ("c", "2")], a.Finalized.Select(l => (l.Text, l.Speaker!)));
    }

    [Fact]
    public void Translation_attaches_to_the_line_in_progress_or_else_the_last_line()
    {
        var a = new TranscriptAssembler();
        a.Process(M(T("你好", final: false)));
        // The translation pieces "Hel" and "lo" arrive while 你好 is still a draft, so they attach
        // to that line in progress.
        a.Process(M(T("Hel", status: "translation"), T("lo", status: "translation"), T("你好", final: false)));
        a.Process(M(T("你好", status: "original")));
        Assert.Equal(("你好", "Hello"), (a.Finalized[0].Text, a.Finalized[0].Translation));
        // No line is in progress here, so the "!" translation is appended to the last finalized
        // line, giving "Hello!".
        a.Process(M(T("!", status: "translation")));
        Assert.Equal("Hello!", a.Finalized[0].Translation);
        a.Process(M(T("再", final: false), T("Again", status: "translation")));
        // The non-final " bye" translation, sent twice, is not kept: the 再见 line ends up with only
        // the final "Again".
        a.Process(M(T("再见", final: false), T(" bye", final: false, status: "translation")));
        a.Process(M(T("再见", final: false), T(" bye", final: false, status: "translation")));
        a.Process(M(T("再见")));
        Assert.Equal([("你好", "Hello!"), ("再见", "Again")], a.Finalized.Select(l => (l.Text, l.Translation!)));
        var empty = new TranscriptAssembler();
        // A translation with no line at all to attach to is dropped and creates no line.
        empty.Process(M(T("x", status: "translation")));
        Assert.Empty(empty.Finalized);
        Assert.Equal(TranslationRoute.NoneStatus, TranslationRouting.Route("none"));
    }

    [Fact]
    public void Session_config_writes_each_translation_mode()
    {
        // None mode writes only the base fields, OneWay and TwoWay end with their translation
        // object, and turning on diarization in TwoWay also adds language identification.
        Assert.Equal("""{"api_key":"k","model":"stt-rt-v5","audio_format":"s16le","sample_rate":16000,"num_channels":1,"enable_endpoint_detection":true}""",
            new SonioxSessionConfig("k", new SonioxTranslationMode.None()).ToWireJson());
        Assert.EndsWith("""{"type":"one_way","target_language":"zh"}}""",
            new SonioxSessionConfig("k", new SonioxTranslationMode.OneWay("zh")).ToWireJson());
        Assert.EndsWith("""{"type":"two_way","language_a":"en","language_b":"zh"},"enable_speaker_diarization":true,"enable_language_identification":true}""",
            new SonioxSessionConfig("k", new SonioxTranslationMode.TwoWay("en", "zh"), EnableSpeakerDiarization: true).ToWireJson());
        // A null translation mode throws ArgumentOutOfRangeException when the config is written.
        Assert.Throws<ArgumentOutOfRangeException>(() => new SonioxSessionConfig("k", null!).ToWireJson());
    }

    [Fact]
    public void Message_parse_reads_tokens_and_errors_and_skips_unknown_fields()
    {
        // The unknown "extra" field is skipped, and total_audio_proc_ms is read from the message.
        var m = SonioxMessage.Parse("""{"tokens":[{"text":"hi","start_ms":5,"is_final":true,"speaker":"2","extra":1}],"total_audio_proc_ms":9}""");
        Assert.Equal(("hi", 5, true, "2"), (m.Tokens[0].Text, m.Tokens[0].StartMs, m.Tokens[0].IsFinal, m.Tokens[0].Speaker));
        Assert.Equal(9, m.TotalAudioProcMs);
        var e = SonioxMessage.Parse("""{"error_code":401,"error_message":"bad key"}""");
        Assert.Equal((401, "bad key"), (e.ErrorCode, e.ErrorMessage));
        Assert.Empty(e.Tokens);
        // A JSON null body throws instead of returning an empty message.
        Assert.Throws<System.Text.Json.JsonException>(() => SonioxMessage.Parse("null"));
    }
}
