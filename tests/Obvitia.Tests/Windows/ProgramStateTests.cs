/*
 * Tests the state the program keeps in files (layout settings, meeting preferences, the profile
 * and the analyst memory) along with small display helpers. Each test that touches files first
 * calls Redirect, which goes through SettingsAndConsentTests.TempRoot, and the environment
 * collection keeps these tests from running in parallel with others in it. The tests cover
 * defaults when no file exists, clamping of out-of-range values, fallback on bad JSON, and whether
 * a failed write is reported or thrown.
 */
using Obvitia.Cards;
using Obvitia.Session;
using Obvitia.Windows;

namespace Obvitia.Tests.Windows;

[Collection("environment")]
public class ProgramStateTests
{
    static string Redirect() => Obvitia.Tests.Session.SettingsAndConsentTests.TempRoot();

    [Fact]
    public void Layout_settings_clamp_and_round_trip()
    {
        Redirect();
        // With no file, Load gives font step 0, prompt-first on and full opacity.
        Assert.Equal((0, true, 1.0), (LayoutSettings.Load().FontStep, LayoutSettings.Load().PromptFirst, LayoutSettings.Load().Opacity));
        // The values are clamped on the way back in: FontStep 7 becomes 4, and a NaN opacity
        // becomes 1.0.
        var layout = new LayoutSettings { FontStep = 7, Opacity = double.NaN, PromptFirst = false, AlwaysOnTopDuringMeeting = true };
        layout.Save();
        var back = LayoutSettings.Load();
        Assert.Equal((4, 1.0, false, true), (back.FontStep, back.Opacity, back.PromptFirst, back.AlwaysOnTopDuringMeeting));
        // The file uses snake_case keys; -9 clamps to -2, 0.1 rises to 0.30, and the missing
        // prompt_first keeps its default of true.
        File.WriteAllText(LayoutSettings.FilePath, """{"font_step":-9,"opacity":0.1}""");
        Assert.Equal((-2, 0.30, true), (LayoutSettings.Load().FontStep, LayoutSettings.Load().Opacity, LayoutSettings.Load().PromptFirst));
        // Malformed JSON falls back to the defaults instead of throwing.
        File.WriteAllText(LayoutSettings.FilePath, "{");
        Assert.Equal(0, LayoutSettings.Load().FontStep);
    }

    [Fact]
    public void Meeting_prefs_update_keeps_the_file_and_try_update_reports_failure()
    {
        Redirect();
        Assert.Equal(PromptScenario.Interview, MeetingPrefs.Load().ScenarioValue);
        // The scenario is stored as its wire string, and ScenarioValue maps it back, with
        // Interview as the default.
        MeetingPrefs.Update(p => p.Scenario = PromptScenario.Support.Wire());
        Assert.Equal(Path.GetDirectoryName(LayoutSettings.FilePath), Path.GetDirectoryName(MeetingPrefs.FilePath));
        Assert.Equal(PromptScenario.Support, MeetingPrefs.Load().ScenarioValue);
        Assert.True(MeetingPrefs.TryUpdate(p => p.Scenario = "recruiting"));
        Assert.Equal(PromptScenario.Recruiting, MeetingPrefs.Load().ScenarioValue);
        File.Delete(MeetingPrefs.FilePath);
        // Putting a directory where the file was makes writing fail: TryUpdate returns false,
        // Update throws UnauthorizedAccessException, and Load falls back to Interview.
        Directory.CreateDirectory(MeetingPrefs.FilePath);
        Assert.False(MeetingPrefs.TryUpdate(p => p.Scenario = "sales"));
        Assert.Throws<UnauthorizedAccessException>(() => MeetingPrefs.Update(p => p.Scenario = "sales"));
        Assert.Equal(PromptScenario.Interview, MeetingPrefs.Load().ScenarioValue);
    }

    const string Profile = """{"person":{"roles":["PM"],"background":"Payments lead.","stories":[{"title":"Outage","tags":["技术难题"]}]},"session":{"jd":"Lead PM"}}""";

    [Fact]
    public void Profile_store_saves_loads_and_reports_its_state()
    {
        Redirect();
        // A missing file gives both a null profile and a null error, which sets it apart from an
        // unreadable file.
        Assert.Null(ProfileStore.Load(out var none));
        Assert.Null(none);
        Assert.Equal("还没有资料", ProfileStore.SummaryLine());
        Assert.False(ProfileStore.Exists(PromptScenario.Sales));

        ProfileStore.Save(ProfileImport.Parse(Profile));
        var loaded = ProfileStore.Load(out var error);
        Assert.Null(error);
        Assert.Equal(("Payments lead.", "Outage"), (loaded!.Person.Background, loaded.Stories[0].Title));
        // The summary counts the stories and marks that a JD is present.
        Assert.Equal("已载入 · 1 个故事 · JD ✓", ProfileStore.SummaryLine());
        Assert.True(ProfileStore.Exists(PromptScenario.Interview));
        Assert.Contains("Payments lead.", TierAProfileRenderer.RenderProfile(loaded));

        // An unreadable file gives a null profile with an error message, and the summary then
        // begins with a warning sign.
        File.WriteAllText(ProfileStore.FilePath, "not json");
        Assert.Null(ProfileStore.Load(out error));
        Assert.StartsWith("资料文件读不出来", error);
        Assert.StartsWith("⚠ ", ProfileStore.SummaryLine());
    }

    [Fact]
    public void Memory_store_appends_new_lines_beside_the_profile_and_feeds_the_prompt()
    {
        Redirect();
        Assert.Equal(Path.GetDirectoryName(ProfileStore.FilePath), Path.GetDirectoryName(AnalystMemoryStore.DefaultFilePath));
        var store = new AnalystMemoryStore(AnalystMemoryStore.DefaultFilePath);
        Assert.Equal(AnalystMemory.None, store.Read());
        // Append trims each entry and drops duplicates within the batch, so three inputs give 2
        // written lines.
        Assert.Equal(new AnalystMemoryAppend(AnalystMemoryAppendOutcome.Written, 2), store.Append([" likes numbers ", "prefers STAR", "likes numbers"]));
        // An entry that is already stored changes nothing.
        Assert.Equal(AnalystMemoryAppendOutcome.NothingNew, store.Append("prefers STAR").Outcome);
        // Read returns each stored entry prefixed with "- " and joined by newlines.
        Assert.Equal("- likes numbers\n- prefers STAR", store.Read().Text);
        var prompt = store.GenerationPromptWithMemory();
        Assert.StartsWith(ProfileImport.GenerationPrompt, prompt);
        Assert.Contains("- prefers STAR", prompt);
        // With no memory, Compose returns the base prompt unchanged.
        Assert.Equal(ProfileImport.GenerationPrompt, AnalystMemoryPrompt.Compose(ProfileImport.GenerationPrompt, AnalystMemory.None));

        // The raw bytes written here can't be read as memory, so Append refuses to write rather
        // than adding to the file; Clear still succeeds and leaves the memory empty.
        File.WriteAllBytes(store.FilePath!, [0xEF, 0xBB, 0xBF, (byte)'-', (byte)' ', 0xFF]);
        Assert.Equal(AnalystMemoryStatus.Unreadable, store.Read().Status);
        Assert.Equal(AnalystMemoryAppendOutcome.Refused, store.Append("x").Outcome);
        Assert.True(store.Clear());
        Assert.Equal(AnalystMemoryStatus.Empty, store.Read().Status);
        var dir = new AnalystMemoryStore(Path.GetTempPath());
        // A store whose path is a directory reports the error kind "Directory" and refuses
        // appends.
        Assert.Equal(("Directory", AnalystMemoryAppendOutcome.Refused), (dir.Read().ErrorKind, dir.Append("x").Outcome));
    }

    [Fact]
    public void Version_label_rows_and_own_subtitles()
    {
        Assert.StartsWith("OBVITIA ", AppVersion.Display);
        Assert.DoesNotContain("+", AppVersion.Display);
        // CopyText joins the text and the second value with a newline, and leaves out a second
        // value that is only whitespace.
        Assert.Equal("Hi\n你好", new LineView("Hi", "你好", null, null, true).CopyText);
        Assert.Equal("Hi", new LineView("Hi", " ", "1", null, false).CopyText);
        Assert.Equal(new OwnSubtitlesDesktop(false, true, false), OwnSubtitlesDesktop.For(false, true));
    }

    [Fact]
    public void Floating_pane_axis_from_its_wire_name()
    {
        // FromWire round-trips each axis, trims and ignores case, and falls back to Horizontal for
        // null or unknown names.
        Assert.Equal(LayoutAxis.Vertical, LayoutAxisExtensions.FromWire(LayoutAxis.Vertical.Wire()));
        Assert.Equal(LayoutAxis.Horizontal, LayoutAxisExtensions.FromWire(LayoutAxis.Horizontal.Wire()));
        Assert.Equal(LayoutAxis.Vertical, LayoutAxisExtensions.FromWire(" VERTICAL "));
        Assert.Equal(LayoutAxis.Horizontal, LayoutAxisExtensions.FromWire(null));
        Assert.Equal(LayoutAxis.Horizontal, LayoutAxisExtensions.FromWire("diagonal"));
    }
}
