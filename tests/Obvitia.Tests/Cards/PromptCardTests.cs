/*
 * Checks the prompt-card round trip: wire segments from subtitle lines, the user turn with
 * nonce-tagged blocks, the chat body for each scenario, and parsing a completion back into a card.
 * Completion wraps content in a minimal chat-completions response and is shared with the other
 * test classes. Parser tests assert on the text of PromptCardParseException, so those messages are
 * part of the tested behaviour.
 */
using System.Text.Json;
using Obvitia.Cards;
using Obvitia.Stt;

namespace Obvitia.Tests.Cards;

public class PromptCardTests
{
    /// <summary>
    /// finish defaults to "stop"; tests pass "content_filter" to get a refused reply.
    /// </summary>
    internal static string Completion(string content, string finish = "stop") => JsonSerializer.Serialize(new
    {
        choices = new[] { new { message = new { role = "assistant", content }, finish_reason = finish } },
    });

    /// <summary>
    /// A card holding every field SchemaJson lists as required, as checked below.
    /// </summary>
    const string Card = """{"schema_version":"1","points":["先说结论"],"key_sentences":[{"lang":"en","text":"I led it.","gloss":"我主导的"}],"continues_previous_question":true}""";

    /// <summary>
    /// The request test runs once per enum value, so each new scenario needs a directive, hint and
    /// wire name.
    /// </summary>
    public static TheoryData<PromptScenario> Scenarios() => new(Enum.GetValues<PromptScenario>());

    [Theory]
    [MemberData(nameof(Scenarios))]
    public void Card_request_for_each_scenario_carries_directive_context_and_schema(PromptScenario scenario)
    {
        // The line from origin "我" becomes the local track with speaker spk_2 and trimmed text,
        // and the two remote lines form the current question.
        var lines = new[]
        {
            new SubtitleLine { Text = " I am ready ", IsFinal = true, Origin = "我", StartMs = 0 },
            new SubtitleLine { Text = "Tell me about", IsFinal = true, Origin = "对方", StartMs = 1000 },
            new SubtitleLine { Text = "a failure?", IsFinal = true, Origin = "对方", StartMs = 4000 },
        };
        var segments = PromptCardRequestBuilder.ToWireSegments(lines);
        var userTurn = PromptCardRequestBuilder.BuildUserTurn(segments, "auto", "why us?", "n1");
        var body = PromptCardRequestBuilder.BuildChatCompletionsBody("m", userTurn, "profile text", scenario, "zh", "en");

        using var doc = JsonDocument.Parse(body);
        var messages = doc.RootElement.GetProperty("messages");
        var system = messages[0].GetProperty("content").GetString()!;
        Assert.Equal(scenario, PromptScenarioText.FromWire(scenario.Wire()));
        Assert.StartsWith(scenario.Directive() + "\n\nProfile reference", system);
        Assert.Contains("profile text\n\nTarget language for points: zh (", system);
        Assert.EndsWith("this JSON Schema. Every required field must be present; do not add, rename, flatten or omit any field:\n" + PromptCardRequestBuilder.SchemaJson, system);
        Assert.NotEqual("", scenario.Hint());
        Assert.Equal(userTurn, messages[1].GetProperty("content").GetString());
        // Segments are serialized with relaxed escaping so Chinese text stays readable, each
        // block's tags carry the nonce, and the current question joins the trailing remote lines
        // with a space.
        Assert.Equal(
            "Trigger: auto\n<TRANSCRIPT_DATA nonce=n1>\n" + JsonSerializer.Serialize(segments, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) +
            "\n</TRANSCRIPT_DATA nonce=n1>\n<PREVIOUS_QUESTION nonce=n1>\nwhy us?\n</PREVIOUS_QUESTION nonce=n1>\n<CURRENT_QUESTION nonce=n1>\nTell me about a failure?\n</CURRENT_QUESTION nonce=n1>",
            userTurn);
        Assert.Equal(("spk_2", "local", "I am ready"), (segments[0].Speaker, segments[0].Track, segments[0].Text));
    }

    [Fact]
    public void Directives_differ_and_unknown_wire_reads_as_interview()
    {
        var all = Enum.GetValues<PromptScenario>();
        // Each scenario needs a distinct directive and title, and an unknown or wrong-case wire
        // name such as "Sales" reads as Interview.
        Assert.Equal(all.Length, all.Select(s => s.Directive()).Distinct().Count());
        Assert.Equal(all.Length, all.Select(s => s.Title()).Distinct().Count());
        Assert.Equal(PromptScenario.Interview, PromptScenarioText.FromWire("Sales"));
        Assert.Equal("general", PromptScenario.General.Wire());
        Assert.Equal("recruiting", PromptScenario.Recruiting.Wire());
    }

    [Fact]
    public void Trailing_remote_run_stops_at_local_speech_and_wide_gaps()
    {
        static WireSegment S(string track, int start, string text) => new() { Track = track, StartMs = start, Text = text };
        // The 15-second gap between 5000 and 20000 ms ends the run, so only "c" counts.
        Assert.Equal("c", PromptCardRequestBuilder.TrailingRemoteRun([S("remote", 1000, "a"), S("remote", 5000, "b"), S("remote", 20000, "c")]));
        // Local speech ends the run, so only the remote lines after the last local one join.
        Assert.Equal("b c", PromptCardRequestBuilder.TrailingRemoteRun([S("remote", 0, "a"), S("local", 1, "x"), S("remote", 2, "b"), S("remote", 3, "c")]));
        // When the last line is local there is no run, and BuildUserTurn then leaves out the
        // CURRENT_QUESTION block.
        Assert.Null(PromptCardRequestBuilder.TrailingRemoteRun([S("remote", 0, "a"), S("local", 1, "x")]));
        Assert.DoesNotContain("CURRENT_QUESTION", PromptCardRequestBuilder.BuildUserTurn([S("local", 0, "x")], "t", "", "n"));
        Assert.Matches("^[0-9a-f]{32}$", PromptCardRequestBuilder.NewNonce());
    }

    [Fact]
    public void Completion_shaped_like_the_schema_parses_into_a_card()
    {
        var schema = JsonDocument.Parse(PromptCardRequestBuilder.SchemaJson).RootElement;
        var card = PromptCardParser.ParseChatCompletion(Completion(Card));
        using var content = JsonDocument.Parse(Card);
        // Every name in the schema's required list is present in the sample card, which keeps the
        // fixture in step with the schema.
        Assert.All(schema.GetProperty("required").EnumerateArray(), r => Assert.True(content.RootElement.TryGetProperty(r.GetString()!, out _)));
        Assert.Equal(("1", "先说结论", "I led it.", true), (card.SchemaVersion, card.Points[0], card.KeySentences[0].Text, card.ContinuesPreviousQuestion));
    }

    /// <summary>
    /// Each broken response raises PromptCardParseException whose message names the fault: upstream
    /// error, missing choices, null content, non-JSON content, JSON null, empty points, or blank
    /// key-sentence text.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"message":"quota"}}""", "上游报错")]
    [InlineData("""{"choices":[]}""", "choices")]
    [InlineData("""{"choices":[{"message":{"content":null}}]}""", "content 为空")]
    [InlineData("""{"choices":[{"message":{"content":"not json"}}]}""", "不是合法 JSON")]
    [InlineData("""{"choices":[{"message":{"content":"null"}}]}""", "null")]
    [InlineData("""{"choices":[{"message":{"content":"{\"points\":[],\"key_sentences\":[{\"text\":\"a\"}]}"}}]}""", "points 为空")]
    [InlineData("""{"choices":[{"message":{"content":"{\"points\":[\"p\"],\"key_sentences\":[{\"text\":\" \"}]}"}}]}""", "key_sentences")]
    public void Parser_names_each_fault(string response, string expected)
        => Assert.Contains(expected, Assert.Throws<PromptCardParseException>(() => PromptCardParser.ParseChatCompletion(response)).Message);

    [Fact]
    public void Parser_lets_a_non_json_body_throw_json_exception()
        => Assert.ThrowsAny<JsonException>(() => PromptCardParser.ParseChatCompletion("<html>"));
}
