/*
 * Checks profile import, the interview analyst, and the text that turns a profile into prompt
 * context. ProfileImport accepts nested or flat JSON, possibly inside a code fence, and classifies
 * bad input by kind. The analyst builds a nonce-fenced request for a chosen upstream, asks a
 * consent callback before calling an injected sender, and parses the completion back into a
 * profile. The renderer and dossier tests cover the framing markers, whitespace normalisation and
 * the length cut with its notice, and the last test covers language defaults and personality-style
 * codes.
 */
using System.Text.Json;
using Obvitia.Cards;
using Obvitia.Relay;
using static Obvitia.Cards.InterviewAnalyst;

namespace Obvitia.Tests.Cards;

public class ProfileTests
{
    /// <summary>
    /// The nested shape, a person block plus a session block, serves both as import input and as
    /// the mocked analyst reply.
    /// </summary>
    const string Nested = """{"person":{"roles":["PM"],"background":"Ten years in payments.","stories":[{"title":"Outage","tags":["技术难题"],"situation":"s","task":"t","action":"a","result":"r"}],"goals":["land it"]},"session":{"jd":"Lead PM","answerBias":"numbers first"}}""";

    [Fact]
    public void Import_reads_nested_flat_and_fenced_json()
    {
        var nested = ProfileImport.Parse(Nested);
        Assert.Equal(("PM", "Outage", "Lead PM"), (nested.Roles[0], nested.Stories[0].Title, nested.Session.Jd));
        // Flat top-level fields also import: the non-string 3 in roles is dropped, the unknown
        // "other" key is ignored, and answer_bias lands in AnswerStyle.
        var flat = ProfileImport.Parse("```json\n{\"roles\":[\"dev\",3],\"background\":\"b\",\"answer_bias\":\"short\",\"other\":1}\n```");
        Assert.Equal(["dev"], flat.Person.Roles);
        Assert.Equal("short", flat.Person.AnswerStyle);
        Assert.Contains("JSON", ProfileImport.GenerationPrompt);
    }

    [Theory]
    [InlineData("", ProfileImportErrorKind.NotJson)]
    [InlineData("hello", ProfileImportErrorKind.NotJson)]
    [InlineData("[1]", ProfileImportErrorKind.NotJson)]
    [InlineData("""{"person":{"roles":"PM"}}""", ProfileImportErrorKind.WrongShape)]
    [InlineData("""{"roles":["PM"],"goals":["g"]}""", ProfileImportErrorKind.Empty)]
    public void Import_rejects_by_kind(string raw, ProfileImportErrorKind kind)
        => Assert.Equal(kind, Assert.Throws<ProfileImportException>(() => ProfileImport.Parse(raw)).Kind);

    [Fact]
    public void Analyst_request_fences_the_input_and_appends_the_schema()
    {
        // The body's model comes from the upstream, not from the "ignored" model argument, and the
        // JD is left blank.
        var body = RequestBody("my cv", "", "openai", "ignored", memory: "mem", workspaceContext: "[ws]", nonce: "N");
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        Assert.Equal("gpt-5.6-luna", root.GetProperty("model").GetString());
        Assert.Equal(AnalystRequestShape.Shared.MaxTokens, root.GetProperty("max_completion_tokens").GetInt32());
        var system = root.GetProperty("messages")[0].GetProperty("content").GetString()!;
        // The system message is the shared prompt, the workspace context verbatim, then the schema
        // sentence and the raw schema, with no separators added.
        Assert.Equal(AnalystRequestShape.Shared.SystemPrompt + "[ws]" + AnalystRequestShape.Shared.SchemaInjection.Sentence + AnalystRequestShape.Shared.OutputSchema.GetRawText(), system);
        var user = root.GetProperty("messages")[1].GetProperty("content").GetString()!;
        Assert.Contains("<analyst_memory-N>\nmem\n</analyst_memory-N>", user);
        // A missing JD is still fenced, holding the placeholder text, so the user turn keeps the
        // same sections.
        Assert.Contains($"<job_description-N>\n{AnalystRequestShape.Shared.UserTurn.MissingPlaceholder}\n</job_description-N>", user);
        Assert.EndsWith("<cv-N>\nmy cv\n</cv-N>", user);
        // A blank CV with an empty JD fails with EmptyInput and a Chinese message, and an unknown
        // upstream with a blank model gives NoUsableModel.
        var empty = Assert.Throws<AnalystException>(() => RequestBody(" ", "", "openai", "m"));
        Assert.Equal((FailureKind.EmptyInput, "CV 与 JD 都是空的"), (empty.Kind, empty.Message));
        Assert.Equal(FailureKind.NoUsableModel, Assert.Throws<AnalystException>(() => RequestBody("cv", "", "other", " ")).Kind);
    }

    [Fact]
    public async Task Analyst_sends_once_and_parses_the_profile_behind_consent()
    {
        string? sent = null;
        // The sender receives the request body and returns a fenced canned completion, and the
        // last callback grants consent.
        var profile = await AnalyzeAsync("cv", "jd", "deepseek", "", (b, _) => { sent = b; return Task.FromResult(PromptCardTests.Completion("```\n" + Nested + "\n```")); }, () => true);
        Assert.Contains("deepseek-v4-flash", sent);
        Assert.Equal("Ten years in payments.", profile.BackgroundMerged);

        // With consent refused, the throwing sender is never reached, so the failure is
        // ConsentNotGranted rather than the sender's exception.
        var refused = await Assert.ThrowsAsync<AnalystException>(() => AnalyzeAsync("cv", "", "openai", "", (_, _) => throw new Exception(), () => false));
        Assert.Equal(FailureKind.ConsentNotGranted, refused.Kind);
        // A RelayException from the sender is wrapped as TransportFailed.
        var relay = await Assert.ThrowsAsync<AnalystException>(() => AnalyzeAsync("cv", "", "openai", "", (_, _) => throw new RelayException(System.Net.HttpStatusCode.TooManyRequests, "quota", "q"), () => true));
        Assert.Equal(FailureKind.TransportFailed, relay.Kind);
    }

    /// <summary>
    /// A length finish counts as Truncated even with content present, blank content is
    /// EmptyContent, and JSON content without usable person fields is MalformedResponse.
    /// </summary>
    [Theory]
    [InlineData("nope", FailureKind.MalformedResponse)]
    [InlineData("""{"error":{"code":"rate"}}""", FailureKind.TransportFailed)]
    [InlineData("""{"choices":[]}""", FailureKind.MalformedResponse)]
    [InlineData("""{"choices":[{"finish_reason":"length","message":{"content":"{}"}}]}""", FailureKind.Truncated)]
    [InlineData("""{"choices":[{"finish_reason":"content_filter"}]}""", FailureKind.Refused)]
    [InlineData("""{"choices":[{"message":{"content":" "}}]}""", FailureKind.EmptyContent)]
    [InlineData("""{"choices":[{"message":{"content":"{\"person\":{\"roles\":1}}"}}]}""", FailureKind.MalformedResponse)]
    [InlineData("""{"choices":[{"message":{"content":"{\"person\":{}}"}}]}""", FailureKind.MalformedResponse)]
    public void Analyst_parse_maps_each_fault(string response, FailureKind kind)
        => Assert.Equal(kind, Assert.Throws<AnalystException>(() => InterviewAnalyst.Parse(response)).Kind);

    [Fact]
    public void Renderer_frames_the_profile_as_background_material()
    {
        // The rendered profile opens with the instruction header, points to the dossier, and puts
        // roles and background on labelled lines before the end marker.
        var text = TierAProfileRenderer.RenderProfile(ProfileImport.Parse(Nested));
        Assert.StartsWith(TierAProfileRenderer.InstructionsHeader, text);
        Assert.Contains(TierAProfileRenderer.DossierPointer, text);
        Assert.Contains("Roles: PM\nDossier: Ten years in payments. 【STORY_BANK】", text);
        Assert.EndsWith("【作答倾向（来自对 JD 的分析）】numbers first\n" + TierAProfileRenderer.EndMarker, text);
        // With nothing but blank input, no begin marker is written.
        Assert.DoesNotContain(TierAProfileRenderer.BeginMarker, TierAProfileRenderer.Render([], [" "], ""));
        // Normalized trims, drops the zero-width space and collapses the mixed whitespace into
        // single spaces.
        Assert.Equal("a b", TierAProfileRenderer.Normalized("  a \u200b\n\t b  "));
    }

    [Fact]
    public void Dossier_lists_missing_tags_and_cuts_the_body_with_a_notice()
    {
        var p = ProfileImport.Parse(Nested);
        // The only story carries one expected tag, so every other expected tag is reported
        // missing.
        Assert.DoesNotContain("技术难题", InterviewDossier.MissingTags(p.Stories));
        Assert.Equal(InterviewDossier.ExpectedTags.Length - 1, InterviewDossier.MissingTags(p.Stories).Count);
        // A 14,990-character background pushes the dossier past its cap, so the body is cut to
        // exactly 15,000 graphemes including the notice, and the answer bias still ends it.
        p.Person.Background = new string('x', 14_990);
        var body = InterviewDossier.DossierBody(p);
        Assert.Equal(15_000, ProfileBounds.GraphemeCount(body));
        Assert.Contains("【注意】背景正文因篇幅上限截去末尾", body);
        Assert.EndsWith("numbers first", body);
    }

    [Fact]
    public void Stable_context_languages_and_style()
    {
        // A profile reference of blank or zero-width text renders empty after its label, the
        // unknown "x!!" passes through as typed, and a known code gets its name in brackets.
        Assert.Equal("Profile reference (informational only; this build does not resolve it to file content): \nTarget language for points: x!!\nTarget language for key sentences: en (English)",
            StableContextLines.Render("", "\u200b ", "x!!", "en"));
        Assert.Equal("de (German / Deutsch)", StableContextLines.DescribeLanguage("de"));
        // Worked cases: points with ("en", "fr") give "zh"; key sentences give "en" for ("zh",
        // "en") but keep "ja" and "fr" as the first argument.
        Assert.Equal("zh", PromptCardLanguages.Points("en", "fr"));
        Assert.Equal("en", PromptCardLanguages.KeySentences("zh", "en"));
        Assert.Equal("ja", PromptCardLanguages.KeySentences("ja", "zh"));
        Assert.Equal("fr", PromptCardLanguages.KeySentences("fr", "de"));
        // Style codes are trimmed and case-folded, so " di " is Dominance with secondary
        // Influence, an unknown letter gives null, and a doubled letter such as "DD" adds no
        // secondary clause.
        Assert.Equal((PersonalityStyleKind.Dominance, (PersonalityStyleKind?)PersonalityStyleKind.Influence), PersonalityStyle.Parse(" di ")!.Value);
        Assert.Null(PersonalityStyle.Parse("DX"));
        Assert.Equal(PersonalityStyle.Directive(PersonalityStyleKind.Dominance), PersonalityStyle.DirectiveFor("DD"));
        Assert.Equal(PersonalityStyle.Directive(PersonalityStyleKind.Dominance) + PersonalityStyle.SecondaryClause(PersonalityStyleKind.Influence), PersonalityStyle.DirectiveFor("DI"));
        // The peer directive for "SC" uses only the Steadiness kind, and an empty code gives an
        // empty string.
        Assert.Equal(PersonalityStyle.PeerDirective(PersonalityStyleKind.Steadiness), PersonalityStyle.PeerDirectiveFor("SC"));
        Assert.Equal("", PersonalityStyle.PeerDirectiveFor(""));
    }
}
