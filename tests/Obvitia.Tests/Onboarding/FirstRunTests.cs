using System.ComponentModel;
using Obvitia.Cards;
using Obvitia.Cards.Onboarding;
using Obvitia.Session.Localization;
using Obvitia.Windows;
using Use = Obvitia.Cards.Onboarding.MainUse;
using Step = Obvitia.Cards.Onboarding.FirstRunStep;

namespace Obvitia.Tests.Onboarding;

/// <summary>
/// These tests change the process-wide Loc.I and stored prefs, so they run in one serialized
/// collection.
/// </summary>
[Collection("environment")]
public class FirstRunTests
{
    static FirstRunFlow Fresh => new(default, false, null, null, null);

    [Fact]
    public void Flow_goes_from_launch_to_finish_with_progress()
    {
        var flow = Fresh.Launch(isConfigured: false);
        // The guide has four counted steps, and Back cannot go below the Consent floor.
        Assert.Equal((Step.Consent, Step.Consent, (1, 4)), (flow.Step, flow.Floor, flow.Progress!.Value));
        flow = flow.Next().Next().Next();
        Assert.Equal((Step.Materials, (4, 4)), (flow.Step, flow.Progress!.Value));
        flow = flow.Next();
        Assert.Equal(Step.Finished, flow.Step);
        Assert.Null(flow.Progress);
        // Next on Finished stays Finished.
        Assert.Equal(Step.Finished, flow.Next().Step);
        var done = flow.Finish();
        Assert.Equal((true, (FirstRunStep?)null, (FirstRunStep?)null), (done.Completed, done.Pending, done.Step));
        // A completed guide shows nothing when launched while configured.
        Assert.Null(done.Launch(isConfigured: true).Step);
    }

    [Fact]
    public void Back_stops_at_the_floor_and_close_resumes_later()
    {
        var flow = Fresh.Launch(false).Back();
        Assert.Equal(Step.Consent, flow.Step);
        flow = flow.Next().Next().Back();
        Assert.Equal(Step.MainUse, flow.Step);
        var closed = flow.Close();
        // Close records the current step as pending without marking the guide completed.
        Assert.Equal((Step.MainUse, (FirstRunStep?)null, false), (closed.Pending, closed.Step, closed.Completed));
        var resumed = new FirstRunFlow(default, closed.Completed, closed.Pending, null, null).Launch(false);
        // A resumed guide opens at the pending step, but Back can still reach Consent.
        Assert.Equal((Step.MainUse, Step.Consent), (resumed.Step, resumed.Floor));
        // From step 2, three Nexts reach Finished, and Close there counts as completion.
        Assert.True(resumed.Next().Next().Next().Close().Completed);
    }

    [Fact]
    public void Signing_in_again_starts_the_guide_over()
    {
        var done = Fresh.Launch(false).Finish();
        var again = done.Launch(isConfigured: false);
        Assert.Equal((Step.Consent, false, (FirstRunStep?)null), (again.Step, again.Completed, again.Pending));
        Assert.Equal(again, done.SignIn());
    }

    [Fact]
    public void Call_types_encode_decode_and_toggle_within_the_policy()
    {
        var none = CallTypeSelection.Decode(null);
        Assert.Equal([PromptScenario.Interview], none.Enabled);
        Assert.Equal(PromptScenario.Interview, none.DefaultScenario);
        // Unreadable input decodes to the same default as null: Interview alone.
        Assert.Equal(none, CallTypeSelection.Decode("garbage"));
        var two = none.Toggling(PromptScenario.Sales)!.SettingDefault(PromptScenario.Sales);
        Assert.Equal("interview,sales;default=sales", two.Encoded());
        Assert.Equal(two, CallTypeSelection.Decode(two.Encoded()));
        var one = two.Toggling(PromptScenario.Sales)!;
        // Removing the default falls back to Interview as the default.
        Assert.Equal(("interview;default=interview"), one.Encoded());
        // The last enabled type cannot be turned off, so Toggling returns null.
        Assert.Null(one.Toggling(PromptScenario.Interview));
        Assert.Equal([PromptScenario.Recruiting, PromptScenario.General], CallTypeSelection.InDisplayOrder([PromptScenario.General, PromptScenario.Recruiting]));

        var policy = OrgPolicy.FromStored("""{"allowedCallTypes":["sales","general"],"summaryExport":false,"archiveRetentionDays":30}""");
        Assert.Equal([PromptScenario.Sales, PromptScenario.General], policy.AllowedCallTypes);
        Assert.True(policy.IsRestricted);
        Assert.Equal(policy.ToJson(), OrgPolicy.FromStored(policy.ToJson()).ToJson());
        // Offered keeps only types both enabled and allowed: {interview, sales} ∩ {sales, general}
        // = {sales}.
        Assert.Equal([PromptScenario.Sales], two.Offered(policy.AllowedCallTypes));
        // Unreadable policy JSON means no restriction.
        Assert.False(OrgPolicy.FromStored("{bad").IsRestricted);
        // A list of only unknown names allows all five types instead of none.
        Assert.Equal(5, OrgPolicy.FromStored("""{"allowedCallTypes":["nope"]}""").AllowedCallTypes.Count);
    }

    [Fact]
    public void Main_use_follows_the_policy_and_sets_the_call_types()
    {
        Assert.Equal(Use.Hiring, MainUseText.Decode(MainUseText.Wire(Use.Hiring)));
        Assert.Null(MainUseText.Decode("astronaut"));
        Assert.False(MainUseText.CanContinue(null));
        var hiring = MainUseText.ApplyingMainUse(null, Use.Hiring, CallTypeSelection.DisplayOrder)!;
        Assert.Equal(("interview,recruiting;default=recruiting"), hiring.Encoded());
        // A main use whose call types the policy forbids is refused with null.
        Assert.Null(MainUseText.ApplyingMainUse(hiring, Use.Sales, [PromptScenario.Interview]));

        var page = MainUsePage.Read(Use.Sales, [PromptScenario.Interview, PromptScenario.General]);
        Assert.Equal([Use.JobInterviews, Use.TeamMeetings], page.Options);
        // The stored Sales use is not among the offered options, so nothing shows as selected.
        Assert.Null(page.Selected);
        Assert.False(MainUsePage.ShouldApply(Use.Sales, Use.Sales));
        Assert.Null(MainUseRow.SelectedOption(Use.Sales, page.Options));
        Assert.Equal("招聘面试候选人", MainUseRow.OptionText(Use.Hiring, "zh"));
        Assert.Equal("Not chosen yet", MainUseRow.ValueText(null, "en"));
        Assert.Equal("Main use", MainUseRow.Label("en"));
        // Every main use needs real English copy. A missing entry would come back as its key.
        Assert.All(Enum.GetValues<Use>(), u => Assert.NotEqual(MainUseText.CopyKey(u), OnboardingCopy.Get(MainUseText.CopyKey(u), "en")));
    }

    [Fact]
    public void Copy_falls_back_and_fills_placeholders()
    {
        Assert.Equal("Step 2 of 4", OnboardingCopy.Fill(OnboardingCopy.Get("stepProgress", "en"), new Dictionary<string, string> { ["n"] = "2", ["total"] = "4" }));
        // An unsupported language falls back to Chinese.
        Assert.Equal("继续", OnboardingCopy.Get("actionContinue", "fr"));
        Assert.Equal("noSuchKey", OnboardingCopy.Get("noSuchKey", "en"));
        Assert.Equal("{x} 天", OnboardingCopy.Fill(OnboardingCopy.Get("orgRetentionDays", "zh"), new Dictionary<string, string> { ["days"] = "7" }).Replace("7", "{x}"));
    }

    [Fact]
    public void Loc_switches_language_and_refreshes_indexer_bindings()
    {
        var before = Loc.I.Language;
        var changed = new List<string?>();
        PropertyChangedEventHandler handler = (_, e) => changed.Add(e.PropertyName);
        Loc.I.PropertyChanged += handler;
        try
        {
            Loc.I.Language = AppLanguage.Zh;
            // Switching to Zh first ensures the En switch below is a real change that raises
            // events.
            changed.Clear();
            Loc.I.Language = AppLanguage.En;
            // "Item[]" is raised so bindings through the string indexer refresh.
            Assert.Equal(["Language", "Item[]"], changed);
            Assert.Equal("Agree", Loc.I["ConsentAgree"]);
            Assert.Equal("Sales call", Loc.T(Strings.ScenarioSales));
            Assert.Equal("Unknown", Loc.I["Unknown"]);
            Assert.Equal("Recruiting", FirstRunHost.ScenarioTitle(PromptScenario.Recruiting));
            Loc.I.Language = AppLanguage.Zh;
            Assert.Equal("同意", Loc.I["ConsentAgree"]);
            Assert.Equal("中文", FirstRunHost.LanguageName(AppLanguage.Zh));
        }
        finally
        {
            Loc.I.PropertyChanged -= handler;
            // Restores the shared language for other tests.
            Loc.I.Language = before;
        }
    }

    [Fact]
    public void Host_stores_the_marks_and_the_main_use_in_the_prefs()
    {
        Obvitia.Tests.Session.SettingsAndConsentTests.TempRoot();
        // With fresh storage the flow starts at Consent.
        Assert.Equal(Step.Consent, FirstRunHost.Flow.Step);
        FirstRunHost.Set(FirstRunHost.Flow.Next().Close());
        Assert.Equal((false, Step.MainUse), (MeetingPrefs.Load().FirstRunCompleted, MeetingPrefs.Load().FirstRunPending!.Value));

        Assert.True(FirstRunHost.ChooseMainUse(Use.Sales));
        var prefs = MeetingPrefs.Load();
        Assert.Equal(("sales", PromptScenario.Sales, "interview,sales;default=sales"), (prefs.MainUse, prefs.ScenarioValue, prefs.CallTypes));
        Assert.Equal(Use.Sales, FirstRunHost.MainUse);
    }

    [Fact]
    public void Every_main_use_leaves_the_scenario_picker_on_an_item()
    {
        using var xaml = typeof(FirstRunTests).Assembly.GetManifestResourceStream("MainWindow.xaml")!;
        var tags = System.Xml.Linq.XDocument.Load(xaml).Descendants()
            .Single(e => (string?)e.Attributes().SingleOrDefault(a => a.Name.LocalName == "Name") == "ScenarioBox")
            .Elements().Select(e => (string?)e.Attribute("Tag")).ToList();
        foreach (var use in MainUseRow.Options(FirstRunHost.OrgPolicy.AllowedCallTypes))
        {
            // Fresh storage for each use, so earlier choices do not carry into this one.
            Obvitia.Tests.Session.SettingsAndConsentTests.TempRoot();
            Assert.True(FirstRunHost.ChooseMainUse(use));
            // Each main use allowed by the policy must leave a scenario that matches a ScenarioBox
            // item's Tag in MainWindow.xaml.
            Assert.Contains(PromptScenarioText.Wire(MeetingPrefs.Load().ScenarioValue), tags);
        }
    }
}
