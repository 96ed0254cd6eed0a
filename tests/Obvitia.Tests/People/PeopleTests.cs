using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Obvitia.Cards;
using Obvitia.Relay;
using Obvitia.Session.Ingest;
using Obvitia.Session.Localization;
using Obvitia.Tests.Archive;
using Obvitia.Tests.Cards;
using Obvitia.Tests.Stubs;
using UglyToad.PdfPig.Writer;
using static Obvitia.Cards.CounterpartAnalyst;

namespace Obvitia.Tests.People;

public class PeopleTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    static CounterpartProfile Named(string name, params CounterpartSource[] sources) => new CounterpartProfile(PromptScenario.Sales)
    {
        Header = new CounterpartHeader().With(CounterpartSchema.NameKey, new CounterpartSlot(null, new CounterpartValue.Text(name))),
        Sources = sources,
    };

    const string Answer = """
        {"header":{"role":{"text":"CFO","sources":["cv.txt"]},"unknown":{"text":"x"}},
         "sections":{"summary":{"text":"Cost-focused buyer.","sources":["cv.txt"]},
                     "needs":{"items":[{"text":"Lower cost","sources":["cv.txt","notes"]}]},
                     "objections":{"items":[{"q":"Why now?","a":"Budget closes in May."}]},
                     "requirements":{"items":[{"requirement":"SOC 2","met":true,"note":"report ready"}]}}}
        """;

    [Fact]
    public void Library_saves_lists_loads_and_deletes_people_and_refuses_bad_records()
    {
        var library = new PeopleLibrary(Path.Combine(ArchiveTests.TempDir(), "people"));
        var output = Imported(Answer, PromptScenario.Sales, 42);
        var wang = new PersonRecord(Named("  王磊 ", new CounterpartSource("cv.txt", "CFO at Acme")).Merging(output), IncludeInCards: false);
        library.Save(wang);
        library.Save(new PersonRecord(Named("Ann")));
        Assert.Equal(["Ann", "王磊"], library.List().Select(p => p.DisplayName));
        var back = library.Load(wang.Profile.Id);
        Assert.Equal((false, "CFO", 42L), (back.IncludeInCards, ((CounterpartValue.Text)back.Profile.Header["role"]!.Effective!).Value, back.Profile.Analysis!.AtMillis));
        Assert.Equal(CounterpartEditText.ToText(CounterpartSchema.Kind.QaList, wang.Profile.Sections["objections"].Generated),
            CounterpartEditText.ToText(CounterpartSchema.Kind.QaList, back.Profile.Sections["objections"].Generated));

        File.WriteAllText(Path.Combine(library.Folder, "broken.json"), "{");
        Assert.Equal(2, library.List().Count);
        Assert.Equal(PeopleFailure.Unreadable, Assert.Throws<PeopleLibraryException>(() => library.Load("broken")).Kind);
        Assert.True(library.Delete(wang.Profile.Id));
        Assert.False(library.Delete(wang.Profile.Id));

        Assert.Equal(PeopleFailure.NameMissing, Assert.Throws<PeopleLibraryException>(() => library.Save(new PersonRecord(Named(" \u200b")))).Kind);
        Assert.Equal(PeopleFailure.NameTooLong, Assert.Throws<PeopleLibraryException>(() => library.Save(new PersonRecord(Named(new string('名', 81))))).Kind);
        Assert.Equal(PeopleFailure.MaterialTooLong, Assert.Throws<PeopleLibraryException>(() =>
            library.Save(new PersonRecord(Named("Bo", new CounterpartSource("a", new string('x', 24_001)))))).Kind);
        Assert.Equal(1, PeopleLibrary.CodePoints("😀"));
        Assert.False(PeopleLibrary.DocumentFits(PeopleLibrary.MaxDocumentBytes + 1));
    }

    [Fact]
    public void Analysis_request_fences_the_material_and_parses_answers()
    {
        var body = RequestBody(PromptScenario.Support, [new Document("kb.md", "Reset takes 5 min")], Language.En, new Me("I run support"), "openai", "", nonce: "N");
        using var doc = JsonDocument.Parse(body);
        var system = doc.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
        Assert.Equal("gpt-5.6-luna", doc.RootElement.GetProperty("model").GetString());
        Assert.Contains("sections.faq (QaList): Questions and answers", system);
        Assert.Contains("I run support", system);
        Assert.EndsWith(OutputSchema(PromptScenario.Support), system);
        Assert.Contains("<document-N name=\"kb.md\">\nReset takes 5 min\n</document-N>", doc.RootElement.GetProperty("messages")[1].GetProperty("content").GetString());
        Assert.Equal(InterviewAnalyst.FailureKind.EmptyInput, Assert.Throws<InterviewAnalyst.AnalystException>(() => RequestBody(PromptScenario.Sales, [new Document("a", " ")], Language.Zh, new Me(), "openai", "")).Kind);
        Assert.Equal(InterviewAnalyst.FailureKind.NoUsableModel, Assert.Throws<InterviewAnalyst.AnalystException>(() => RequestBody(PromptScenario.Sales, [new Document("a", "x")], Language.Zh, new Me(), "x", "")).Kind);

        var parsed = Parse(PromptCardTests.Completion("```json\n" + Answer + "\n```"), PromptScenario.Sales, 7);
        Assert.Equal(("relay", 7L), (parsed.Analysis.Origin, parsed.Analysis.AtMillis));
        Assert.Equal(["summary", "needs", "objections", "requirements"], parsed.Sections.Keys);
        Assert.Equal(["cv.txt", "notes"], CounterpartEditText.Sources(parsed.Sections["needs"]));
        Assert.Equal(InterviewAnalyst.FailureKind.Truncated, Assert.Throws<InterviewAnalyst.AnalystException>(() => Parse(PromptCardTests.Completion(Answer, "length"), PromptScenario.Sales, 0)).Kind);
        Assert.Equal(InterviewAnalyst.FailureKind.MalformedResponse, Assert.Throws<InterviewAnalyst.AnalystException>(() => Parse(PromptCardTests.Completion("""{"sections":{}}"""), PromptScenario.Sales, 0)).Kind);
    }

    [Theory]
    [InlineData("nope", ParseFailure.NotJson)]
    [InlineData("[]", ParseFailure.NotJson)]
    [InlineData("""{"sections":{"needs":{"items":"x"}}}""", ParseFailure.WrongShape)]
    [InlineData("""{"sections":{"summary":{"text":3}}}""", ParseFailure.WrongShape)]
    [InlineData("""{"sections":{"summary":{"text":"  "}},"header":null}""", ParseFailure.Empty)]
    public void Import_names_each_fault(string text, ParseFailure kind)
        => Assert.Equal(kind, Assert.Throws<ParseException>(() => Imported(text, PromptScenario.Sales, 0)).Kind);

    [Fact]
    public async Task Analysis_goes_through_the_relay_behind_consent()
    {
        var relay = new RelayClient(stubs.BaseUrl, StubsFixture.InviteCode);
        var output = await AnalyzeAsync(PromptScenario.Interview, [new Document("cv.txt", "Ten years of payments work.")], Language.En, new Me(),
            "deepseek", "", (b, ct) => relay.ChatCompletionsAsync(b, SuggestedTimeout, ct), () => true, () => 5);
        Assert.Contains("payments", ((CounterpartValue.Text)output.Sections["summary"]).Value);
        var merged = new CounterpartProfile(PromptScenario.Interview).Merging(output);
        Assert.Equal(5, merged.Analysis!.AtMillis);
        var refused = await Assert.ThrowsAsync<InterviewAnalyst.AnalystException>(() => AnalyzeAsync(PromptScenario.Interview, [new Document("a", "x")], Language.En, new Me(),
            "deepseek", "", (_, _) => throw new HttpRequestException(), () => true, () => 0));
        Assert.Equal(InterviewAnalyst.FailureKind.TransportFailed, refused.Kind);
        Assert.Contains("\"header\"", CopyPrompt(PromptScenario.Sales, new Me(), Language.Zh));
    }

    [Theory]
    [InlineData(CounterpartSchema.Kind.Text, "A buyer.")]
    [InlineData(CounterpartSchema.Kind.List, "Lower cost\nFaster rollout")]
    [InlineData(CounterpartSchema.Kind.QaList, "Q: Why now?\nA: Budget.\n\nQ: Who signs?\nA: ")]
    [InlineData(CounterpartSchema.Kind.Requirement, "SOC 2 — report ready\nSSO")]
    public void Edit_text_round_trips(CounterpartSchema.Kind kind, string text)
        => Assert.Equal(text, CounterpartEditText.ToText(kind, CounterpartEditText.FromText(kind, text)));

    [Fact]
    public void Edits_keep_the_generated_value_and_revert_to_it()
    {
        var slot = new CounterpartSlot(new CounterpartValue.Bullets([new("Lower cost", ["cv.txt"])]), null);
        Assert.False(CounterpartEditText.Edited(slot, CounterpartSchema.Kind.List, "Lower cost\n").IsEditedByUser);
        var edited = CounterpartEditText.Edited(slot, CounterpartSchema.Kind.List, "- Lower cost\n- Speed");
        Assert.Equal("Lower cost\nSpeed", CounterpartEditText.ToText(CounterpartSchema.Kind.List, edited.Effective));
        Assert.Empty(CounterpartEditText.Sources(edited.Mine));
        Assert.Equal(slot, CounterpartEditText.Reverted(edited));
        var cleared = CounterpartEditText.Edited(new CounterpartSlot(null, null), CounterpartSchema.Kind.Text, "  ");
        Assert.Null(cleared.Effective);
    }

    [Fact]
    public void Documents_give_their_text_in_each_supported_format()
    {
        var dir = ArchiveTests.TempDir();
        var txt = Path.Combine(dir, "notes.TXT");
        File.WriteAllText(txt, "\uFEFFplain notes\r\n");
        Assert.Equal("plain notes", DocumentTextExtractor.Extract(txt));

        var docx = Path.Combine(dir, "cv.docx");
        using (var word = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            word.AddMainDocumentPart().Document = new W.Document(new W.Body(
                new W.Paragraph(new W.Run(new W.Text("First line"))), new W.Paragraph(new W.Run(new W.Text("Second line")))));
        }
        Assert.Equal("First line\nSecond line", DocumentTextExtractor.Extract(docx));

        var pdf = Path.Combine(dir, "brief.pdf");
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Quarterly brief", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        File.WriteAllBytes(pdf, builder.Build());
        Assert.Equal("Quarterly brief", DocumentTextExtractor.Extract(pdf));

        var xls = Path.Combine(dir, "sheet.xls");
        File.WriteAllText(xls, "x");
        var unsupported = Assert.Throws<DocumentExtractionException>(() => DocumentTextExtractor.Extract(xls));
        Assert.Equal((DocumentExtractionError.Unsupported, ".xls"), (unsupported.Error, unsupported.Extension));
        Assert.Contains(".xls", DocumentTextExtractor.Message(unsupported.Error, unsupported.Extension)[AppLanguage.En]);
        var broken = Path.Combine(dir, "bad.pdf");
        File.WriteAllText(broken, "not a pdf");
        Assert.Equal(DocumentExtractionError.Unreadable, Assert.Throws<DocumentExtractionException>(() => DocumentTextExtractor.Extract(broken)).Error);
        var empty = Path.Combine(dir, "empty.md");
        File.WriteAllText(empty, " \n");
        Assert.Equal(DocumentExtractionError.Empty, Assert.Throws<DocumentExtractionException>(() => DocumentTextExtractor.Extract(empty)).Error);
        Assert.Contains("*.docx", DocumentTextExtractor.OpenDialogFilter(AppLanguage.Zh));
    }
}
